using System;
using System.IO;
using System.Windows.Forms;

namespace ExcelFlow.Example
{
    /// <summary>
    /// Opens the CSV file given on the command line in the Excel stand-in, then starts the add-in on that
    /// Excel as the VSTO runtime does, and runs the message loop until every pane is closed.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ExcelFlow.Example.exe <workbook.csv>");
                return;
            }

            var excel = new Microsoft.Office.Interop.Excel.Application();
            excel.Workbooks.Open(Path.GetFullPath(args[0]));
            new ThisAddIn(excel).OnStartup();

            var loop = new ApplicationContext();
            foreach (Form pane in Application.OpenForms)
            {
                pane.FormClosed += (sender, e) =>
                {
                    if (Application.OpenForms.Count == 0)
                    {
                        loop.ExitThread();
                    }
                };
            }
            Application.Run(loop);
        }
    }
}
