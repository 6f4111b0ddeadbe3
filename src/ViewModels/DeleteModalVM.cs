/*
 * Backs DeleteModal, which creates it as its DataContext: a category, a message and an entity name
 * to show, and a confirm command. Set raises PropertyChanged only for a changed value, so the
 * window updates when a caller fills these in.
 */
using System.Windows.Input;

namespace ExcelFlow.ViewModels
{
    public class DeleteModalVM : ObservableObject
    {
        private string _category;
        private string _message;
        private string _entityName;
        private ICommand _confirmCommand;

        public string Category
        {
            get => _category;
            set => Set(ref _category, value);
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public string EntityName
        {
            get => _entityName;
            set => Set(ref _entityName, value);
        }

        public ICommand ConfirmCommand
        {
            get => _confirmCommand;
            set => Set(ref _confirmCommand, value);
        }
    }
}
