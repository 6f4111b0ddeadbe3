namespace ExcelFlow.Models
{
    public class Message : ObservableObject
    {
        private string _content;
        private StatusIcon _icon;

        public Message(string role, string content) : this(role, content, false)
        {
        }

        /// <summary>
        /// showLoading shows the loading icon until ShowOK, ShowAlert or HideAllIcon.
        /// </summary>
        public Message(string role, string content, bool showLoading)
        {
            Role = role;
            _content = content;
            _icon = showLoading ? StatusIcon.Loading : StatusIcon.None;
        }

        public string Role { get; }

        public string Content
        {
            get => _content;
            set => Set(ref _content, value);
        }

        /// <summary>
        /// The model's reply as sent back to the model; Content is what the chat shows.
        /// </summary>
        public string RealContent { get; set; }

        public StatusIcon Icon
        {
            get => _icon;
            private set => Set(ref _icon, value);
        }

        public void ShowOK() => Icon = StatusIcon.OK;

        public void ShowAlert() => Icon = StatusIcon.Alert;

        public void HideAllIcon() => Icon = StatusIcon.None;
    }
}
