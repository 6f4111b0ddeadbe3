using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ExcelFlow.Local
{
    /// <summary>
    /// Reads the open workbooks: their structure for the prompts, and a column's values for a data request.
    /// </summary>
    public static class ExcelService
    {
        public static string GetActiveWorkbookName()
        {
            return Globals.ThisAddIn.Application.ActiveWorkbook?.Name;
        }

        /// <summary>
        /// The active workbook's name, then each open workbook with its visible sheets and their header rows.
        /// </summary>
        public static string GetOpenedWorkbooksInfo(Workbook activeWorkbook)
        {
            var workbooksInfo = new List<WorkbookInfo>();
            foreach (Workbook workbook in Globals.ThisAddIn.Application.Workbooks)
            {
                var workbookInfo = new WorkbookInfo { WorkbookName = workbook.Name };
                foreach (Worksheet sheet in VisibleSheets(workbook))
                {
                    object[,] values = ReadValues(sheet);
                    int headerRow = values.GetLowerBound(0);
                    workbookInfo.Sheets.Add(new SheetInfo
                    {
                        SheetName = sheet.Name,
                        Headers = Enumerable.Range(values.GetLowerBound(1), values.GetLength(1))
                            .Select(column => CellText(values[headerRow, column])).ToList(),
                    });
                }
                workbooksInfo.Add(workbookInfo);
            }
            return $"ActiveWorkbook: {activeWorkbook?.Name}\n{string.Join("\n\n", workbooksInfo)}";
        }

        /// <summary>
        /// The values under the column's header, one a line; empty when the workbook, sheet or column is not there.
        /// </summary>
        public static string GetDataByColumn(string workbookName, string sheetName, string column)
        {
            Worksheet sheet = Globals.ThisAddIn.Application.Workbooks.Cast<Workbook>()
                .Where(workbook => workbook.Name == workbookName)
                .SelectMany(VisibleSheets)
                .FirstOrDefault(worksheet => worksheet.Name == sheetName);
            if (sheet == null)
            {
                return string.Empty;
            }

            object[,] values = ReadValues(sheet);
            int headerRow = values.GetLowerBound(0);
            for (int col = values.GetLowerBound(1); col <= values.GetUpperBound(1); col++)
            {
                if (CellText(values[headerRow, col]) == column?.Trim())
                {
                    return string.Join("\n", Enumerable.Range(headerRow + 1, values.GetUpperBound(0) - headerRow)
                        .Select(row => CellText(values[row, col])));
                }
            }
            return string.Empty;
        }

        private static IEnumerable<Worksheet> VisibleSheets(Workbook workbook)
        {
            return workbook.Worksheets.Cast<Worksheet>().Where(sheet => sheet.Visible == XlSheetVisibility.xlSheetVisible);
        }

        /// <summary>
        /// The used range's values; Excel gives one cell as a value rather than an array.
        /// </summary>
        private static object[,] ReadValues(Worksheet sheet)
        {
            object value = sheet.UsedRange.Value2;
            return value as object[,] ?? new object[,] { { value } };
        }

        private static string CellText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        }
    }
}
