namespace ExcelFlow.Models
{
    /// <summary>
    /// The icon shown beside a message or a taask.
    /// </summary>
    public enum StatusIcon
    {
        None,
        Loading,
        OK,
        Alert,
    }
}
