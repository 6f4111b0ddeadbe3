/*
 * A taask belongs to its workflow through WorkflowId and holds the VBA code, relevant sheets and
 * data mappings that WorkflowService saves as JSON. The style key, execution status and icon are
 * JsonIgnore UI state, so each read from the file gives them their defaults: Waiting, null and
 * None.
 */
using ExcelFlow.Constants;
using Newtonsoft.Json;
using System;

namespace ExcelFlow.Models
{
    public class Taask : WorkflowEntityBase
    {
        private string _currentStyleKey = UIConstants.DynamicKeys.Taask.Waiting;
        private string _executionStatus;
        private StatusIcon _icon;

        public int WorkflowId { get; set; }

        /// <summary>
        /// The workbooks and sheets the code refers to, one "workbook: sheet, sheet" each, joined by ";".
        /// </summary>
        public string RelevantSheets { get; set; }

        public string VbaCode { get; set; }

        public string DataMappings { get; set; }

        [JsonIgnore]
        public string CurrentStyleKey
        {
            get => _currentStyleKey;
            set => Set(ref _currentStyleKey, value);
        }

        [JsonIgnore]
        public string ExecutionStatus
        {
            get => _executionStatus;
            set => Set(ref _executionStatus, value);
        }

        [JsonIgnore]
        public StatusIcon Icon
        {
            get => _icon;
            private set => Set(ref _icon, value);
        }

        /// <summary>
        /// The relevant sheets one workbook a line.
        /// </summary>
        public string FormatRelevantSheets()
        {
            // For "Book1.csv: Sheet1;;Data.csv: Data" this gives two lines, since empty entries
            // are dropped; a null RelevantSheets gives an empty string, and spaces after a ";" are
            // kept.
            return string.Join(Environment.NewLine,
                (RelevantSheets ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void ShowLoader() => Icon = StatusIcon.Loading;

        public void ShowOK() => Icon = StatusIcon.OK;

        public void ShowAlert() => Icon = StatusIcon.Alert;

        public void HideAll() => Icon = StatusIcon.None;
    }
}
