/*
 * The taask name and sheet names that AutoExecuteErrorHintModal binds to; each setter notifies
 * bindings only when the value changes.
 */
namespace ExcelFlow.ViewModels
{
    public class AutoExecuteErrorHintModalVM : ObservableObject
    {
        private string _taaskName;
        private string _sheetNames;

        public string TaaskName
        {
            get => _taaskName;
            set => Set(ref _taaskName, value);
        }

        public string SheetNames
        {
            get => _sheetNames;
            set => Set(ref _sheetNames, value);
        }
    }
}
