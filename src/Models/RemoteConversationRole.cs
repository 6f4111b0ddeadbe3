namespace ExcelFlow.Models
{
    /// <summary>
    /// The roles of the chat-completions API.
    /// </summary>
    public static class RemoteConversationRole
    {
        public const string SYSTEM = "system";
        public const string USER = "user";
        public const string ASSISTANT = "assistant";
    }
}
