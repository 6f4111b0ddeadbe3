/*
 * Holds the category that InvalidOperationHintModal binds to; a change notifies bindings through
 * Set.
 */
namespace ExcelFlow.ViewModels
{
    public class InvalidOperationHintModalVM : ObservableObject
    {
        private string _category;

        public string Category
        {
            get => _category;
            set => Set(ref _category, value);
        }
    }
}
