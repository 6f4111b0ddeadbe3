namespace ExcelFlow.Models
{
    /// <summary>
    /// The chat-completions service, read from api.json: its URL, API key and model name.
    /// </summary>
    public class ApiData
    {
        public string Url { get; set; }
        public string Key { get; set; }
        public string Model { get; set; }
    }
}
