// Plain stand-in for the VSTO runtime (Microsoft.Office.Tools is not served here): the add-in base that
// the runtime starts, and task panes that each show their control in a window of its own.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public event EventHandler Startup;

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        /// <summary>What the runtime calls once it has created the add-in.</summary>
        public void OnStartup()
        {
            InternalStartup();
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected abstract void InternalStartup();
    }

    public class CustomTaskPaneCollection
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            _panes.Add(pane);
            return pane;
        }
    }

    public class CustomTaskPane
    {
        private readonly Form _window;

        internal CustomTaskPane(UserControl control, string title)
        {
            control.Dock = DockStyle.Fill;
            _window = new Form { Text = title, Width = 420, Height = 640 };
            _window.Controls.Add(control);
        }

        public bool Visible
        {
            get => _window.Visible;
            set => _window.Visible = value;
        }
    }
}
