/*
 * Creates a DeleteModalVM as DataContext once InitializeComponent has built the view.
 */
using ExcelFlow.ViewModels;
using System.Windows;

namespace ExcelFlow.Windows
{
    public partial class DeleteModal : Window
    {
        public DeleteModal()
        {
            InitializeComponent();
            DataContext = new DeleteModalVM();
        }
    }
}
