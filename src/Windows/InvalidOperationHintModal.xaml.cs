/*
 * Makes a fresh InvalidOperationHintModalVM its DataContext after InitializeComponent loads the
 * XAML view.
 */
using ExcelFlow.ViewModels;
using System.Windows;

namespace ExcelFlow.Windows
{
    public partial class InvalidOperationHintModal : Window
    {
        public InvalidOperationHintModal()
        {
            InitializeComponent();
            DataContext = new InvalidOperationHintModalVM();
        }
    }
}
