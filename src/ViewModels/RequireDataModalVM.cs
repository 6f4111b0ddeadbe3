/*
 * Backs RequireDataModal as its DataContext: the taask name, the requested data, whether that data
 * is valid, and the confirm and cancel commands a caller assigns; every setter notifies through
 * Set.
 */
using System.Windows.Input;

namespace ExcelFlow.ViewModels
{
    public class RequireDataModalVM : ObservableObject
    {
        private string _taskName;
        private string _requiredData;
        /// <summary>
        /// Starts true, so the data counts as valid until a caller marks a column as missing.
        /// </summary>
        private bool _isDataValid = true;
        private ICommand _confirmCommand;
        private ICommand _cancelCommand;

        public string TaskName
        {
            get => _taskName;
            set => Set(ref _taskName, value);
        }

        public string RequiredData
        {
            get => _requiredData;
            set => Set(ref _requiredData, value);
        }

        /// <summary>
        /// false when a requested column was not found; the data can then not be sent.
        /// </summary>
        public bool IsDataValid
        {
            get => _isDataValid;
            set => Set(ref _isDataValid, value);
        }

        /// <summary>
        /// Null until assigned; assigning a different command replaces the old one and notifies
        /// bindings.
        /// </summary>
        public ICommand ConfirmCommand
        {
            get => _confirmCommand;
            set => Set(ref _confirmCommand, value);
        }

        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set => Set(ref _cancelCommand, value);
        }
    }
}
