/*
 * Carries a WindowHwnd string and a TaskCompletionSource that a receiver completes to answer.
 */
using System.Threading.Tasks;

namespace ExcelFlow.Events
{
    public class ChatBusyEvent
    {
        public string WindowHwnd { get; set; }

        public TaskCompletionSource<bool> BusyTcs { get; } = new TaskCompletionSource<bool>();
    }
}
