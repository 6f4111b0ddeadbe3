using Microsoft.Office.Interop.Excel;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelFlow.Tests
{
    /// <summary>
    /// What Excel and the VSTO runtime give the add-in: the Excel stand-in with a CSV workbook open, and
    /// ThisAddIn created on it.
    /// </summary>
    internal static class Host
    {
        public const string Csv = "Product,Quantity\nApple,3\nPear,5\n";

        public static Workbook Start(string csv = Csv, string name = "sales")
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".csv"), csv);

            var excel = new Application();
            new ThisAddIn(excel);
            return excel.Workbooks.Open(Path.Combine(folder, name + ".csv"));
        }
    }
}
