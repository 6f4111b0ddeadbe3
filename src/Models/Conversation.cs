/*
 * A chat's messages, in a collection that notifies bindings of adds and removals.
 */
using System.Collections.ObjectModel;

namespace ExcelFlow.Models
{
    public class Conversation
    {
        public ObservableCollection<Message> Messages { get; set; }
    }
}
