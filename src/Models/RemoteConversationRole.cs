using ExcelFlow.LLM;

namespace ExcelFlow.Models
{
    /// <summary>
    /// The roles of the chat-completions API, as ChatHelper names them.
    /// </summary>
    public static class RemoteConversationRole
    {
        public static readonly string SYSTEM = ChatHelper.SYSTEM_TO_API_ROLE;
        public static readonly string USER = ChatHelper.USER_TO_API_ROLE;
        public static readonly string ASSISTANT = ChatHelper.ASSISTANT_TO_UI_ROLE;
    }
}
