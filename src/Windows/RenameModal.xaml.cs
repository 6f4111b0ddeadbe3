/*
 * Sets a new RenameModalVM as DataContext once InitializeComponent has loaded the view.
 */
using ExcelFlow.ViewModels;
using System.Windows;

namespace ExcelFlow.Windows
{
    public partial class RenameModal : Window
    {
        public RenameModal()
        {
            InitializeComponent();
            DataContext = new RenameModalVM();
        }
    }
}
