/*
 * Hosts the chat view: it builds a ChatPanelVM on the control's Dispatcher, binds it as the
 * DataContext, and scrolls the message list to the end after every LocalMessages change. A preview
 * wheel handler moves the inner MessagesScrollViewer itself while that viewer can still scroll in
 * the wheel's direction.
 */
using ExcelFlow.ViewModels;
using Prism.Events;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExcelFlow.Controls
{
    /// <summary>
    /// ChatPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ChatPanel
    {
        public ChatPanel(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            var viewModel = new ChatPanelVM(Dispatcher, eventAggregator);
            DataContext = viewModel;
            // The handler is attached before PublishOnloadEvent, so messages added from this point
            // on also scroll the list.
            viewModel.LocalMessages.CollectionChanged += CollectionChangedHandler;
            viewModel.PublishOnloadEvent();
        }

        private void OuterScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MessagesScrollViewer == null) return;

            // Example: one notch up gives Delta 120, so an offset of 300 becomes 180. At offset 0
            // the event is left unhandled, and the outer viewer takes the scroll instead.
            if (e.Delta > 0 && MessagesScrollViewer.VerticalOffset > 0)
            {
                // 向上滚动时，让父控件滚动
                MessagesScrollViewer.ScrollToVerticalOffset(MessagesScrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
            else if (e.Delta < 0 && MessagesScrollViewer.VerticalOffset < MessagesScrollViewer.ScrollableHeight)
            {
                // 向下滚动时，让父控件滚动
                MessagesScrollViewer.ScrollToVerticalOffset(MessagesScrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        private void CollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The scroll is queued at Background priority so that it runs after layout has
            // measured the new item. Scrolling immediately could stop short of that item.
            Dispatcher.BeginInvoke(new System.Action(ScrollToBottom), DispatcherPriority.Background);
        }

        private void ScrollToBottom()
        {
            MessagesScrollViewer.ScrollToEnd();
        }
    }
}
