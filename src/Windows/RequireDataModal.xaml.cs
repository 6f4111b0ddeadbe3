/*
 * Gives the window a new RequireDataModalVM as DataContext after InitializeComponent builds it.
 */
using ExcelFlow.ViewModels;
using System.Windows;

namespace ExcelFlow.Windows
{
    public partial class RequireDataModal : Window
    {
        public RequireDataModal()
        {
            InitializeComponent();
            DataContext = new RequireDataModalVM();
        }
    }
}
