namespace ExcelFlow.Models
{
    /// <summary>
    /// What workflows and taasks share: the id given by WorkflowService, and a name that can be renamed.
    /// </summary>
    public abstract class WorkflowEntityBase : ObservableObject
    {
        private string _name;

        public int Id { get; set; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }
    }
}
