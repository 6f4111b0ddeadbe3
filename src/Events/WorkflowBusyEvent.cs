/*
 * Carries a WindowHwnd, an IsBusy flag that defaults to true, and a TaskCompletionSource a
 * receiver completes.
 */
using System.Threading.Tasks;

namespace ExcelFlow.Events
{
    public class WorkflowBusyEvent
    {
        public string WindowHwnd { get; set; }

        public bool IsBusy { get; set; } = true;

        public TaskCompletionSource<bool> BusyTcs { get; } = new TaskCompletionSource<bool>();
    }
}
