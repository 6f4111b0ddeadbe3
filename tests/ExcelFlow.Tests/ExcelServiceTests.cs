/*
 * Reads the CSV workbook that Host.Start opens (columns Product and Quantity, rows 3 and 5)
 * through ExcelService.
 */
using ExcelFlow.Local;
using Xunit;

namespace ExcelFlow.Tests
{
    public class ExcelServiceTests
    {
        [Fact]
        public void AColumnGivesTheValuesUnderItsHeaderOneALine()
        {
            Host.Start();

            // The header row is skipped and the values are joined with "\n", with no newline after
            // the last one.
            Assert.Equal("3\n5", ExcelService.GetDataByColumn("sales.csv", "sales", "Quantity"));
        }

        [Theory]
        [InlineData("sales.csv", "missing", "Quantity")]
        [InlineData("sales.csv", "sales", "Price")]
        public void AMissingSheetOrColumnGivesEmpty(string workbook, string sheet, string column)
        {
            Host.Start();

            // An unknown sheet and an unknown column both give an empty string, not an error.
            Assert.Equal(string.Empty, ExcelService.GetDataByColumn(workbook, sheet, column));
        }

        [Fact]
        public void WorkbookInfoNamesTheWorkbooksTheirSheetsAndHeaders()
        {
            Host.Start();
            var active = Globals.ThisAddIn.Application.Workbooks.Add();

            string info = ExcelService.GetOpenedWorkbooksInfo(active);

            // The active workbook is named first; then each workbook gets its own block listing
            // each sheet's headers, blocks are separated by a blank line, and a sheet with no
            // headers ends with "Headers: ".
            Assert.Equal("ActiveWorkbook: Book2\nWorkbookName: sales.csv\nSheetName: sales, Headers: Product, Quantity\n\n"
                + "WorkbookName: Book2\nSheetName: Sheet1, Headers: ", info);
        }
    }
}
