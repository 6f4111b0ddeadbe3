/*
 * Builds a WPF panel, hands its view model the panel, dispatcher and shared event aggregator, then
 * publishes the load event.
 */
using ExcelFlow.ViewModels;
using Prism.Events;
using System.Windows.Controls;

namespace ExcelFlow.Controls
{
    /// <summary>
    /// WorkflowPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WorkflowPanel : UserControl
    {
        public WorkflowPanel(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            var viewModel = new WorkflowVM(this, Dispatcher, eventAggregator);
            DataContext = viewModel;
            // Called last, after the view model becomes the DataContext.
            viewModel.PublishOnloadEvent();
        }
    }
}
