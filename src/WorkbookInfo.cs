using System.Collections.Generic;
using System.Linq;

namespace ExcelFlow
{
    public class WorkbookInfo
    {
        public string WorkbookName { get; set; }
        public List<SheetInfo> Sheets { get; set; }

        public WorkbookInfo()
        {
            Sheets = new List<SheetInfo>();
        }

        public override string ToString()
        {
            string sheetsStr = string.Join("\n", Sheets.Select(sheet => sheet.ToString()));
            return $"WorkbookName: {WorkbookName}\n{sheetsStr}";
        }
    }
}
