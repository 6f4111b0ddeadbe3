using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace ExcelFlow.Models
{
    public class Workflow : WorkflowEntityBase
    {
        /// <summary>
        /// The workbook that was active when the workflow was created.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Loaded by WorkflowService.GetTaasksByWorkflowIdAsync; the taasks are saved on their own.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<Taask> Taasks { get; set; } = new ObservableCollection<Taask>();
    }
}
