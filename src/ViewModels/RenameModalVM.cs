/*
 * Backs RenameModal as its DataContext: a category, the new name and a confirm command, all null
 * until set. Set notifies bindings only when a value actually changes.
 */
using System.Windows.Input;

namespace ExcelFlow.ViewModels
{
    public class RenameModalVM : ObservableObject
    {
        private string _category;
        private string _newName;
        private ICommand _confirmCommand;

        public string Category
        {
            get => _category;
            set => Set(ref _category, value);
        }

        public string NewName
        {
            get => _newName;
            set => Set(ref _newName, value);
        }

        public ICommand ConfirmCommand
        {
            get => _confirmCommand;
            set => Set(ref _confirmCommand, value);
        }
    }
}
