/*
 * Makes its own view model the DataContext after InitializeComponent, so callers fill the hint
 * through DataContext.
 */
using ExcelFlow.ViewModels;
using System.Windows;

namespace ExcelFlow.Windows
{
    public partial class AutoExecuteErrorHintModal : Window
    {
        public AutoExecuteErrorHintModal()
        {
            InitializeComponent();
            DataContext = new AutoExecuteErrorHintModalVM();
        }
    }
}
