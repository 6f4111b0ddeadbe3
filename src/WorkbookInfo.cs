/*
 * Holds a text-ready summary of a workbook: its name and, for each sheet, the sheet name and its
 * header strings.
 */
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

        /// <summary>
        /// Example output: "WorkbookName: Book1\nSheetName: Data, Headers: Id, Name", with one line
        /// per sheet and nothing after the first line when Sheets is empty.
        /// </summary>
        public override string ToString()
        {
            string sheetsStr = string.Join("\n", Sheets.Select(sheet => sheet.ToString()));
            return $"WorkbookName: {WorkbookName}\n{sheetsStr}";
        }
    }

    public class SheetInfo
    {
        public string SheetName { get; set; }
        public List<string> Headers { get; set; } = new List<string>();

        public override string ToString()
        {
            return $"SheetName: {SheetName}, Headers: {string.Join(", ", Headers)}";
        }
    }
}
