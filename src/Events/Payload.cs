/*
 * An event payload that names a window only by its WindowHwnd string.
 */
namespace ExcelFlow.Events
{
    public class Payload
    {
        public string WindowHwnd { get; set; }
    }
}
