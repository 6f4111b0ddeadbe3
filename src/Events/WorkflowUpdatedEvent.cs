/*
 * A Prism event announcing a workflow change for the window named in its Payload.
 */
using Prism.Events;

namespace ExcelFlow.Events
{
    public class WorkflowUpdatedEvent : PubSubEvent<Payload>
    {
    }
}
