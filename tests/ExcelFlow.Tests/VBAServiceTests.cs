using Microsoft.Office.Interop.Excel;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ExcelFlow.Tests
{
    public class VBAServiceTests
    {
        private const string MainCode = "Sub Main()\n    Range(\"B2\").Value = 10\nEnd Sub";

        private static string[] SheetNames(Workbook workbook) =>
            workbook.Worksheets.Cast<Worksheet>().Select(sheet => $"{sheet.Name}:{sheet.Visible}").ToArray();

        private static Worksheet Sales(Workbook workbook) =>
            workbook.Worksheets.Cast<Worksheet>().Single(sheet => sheet.Name == "sales");

        [Fact]
        public async Task CodeWithSubMainRunsInATemporaryModuleAfterTheSheetsAreStored()
        {
            Workbook workbook = Host.Start();
            var service = new VBAService(workbook);

            VBAExecuteState state = await service.ExecuteAsync(MainCode);

            Assert.Equal(VBAExecuteState.STATE.Success, state.State);
            Assert.Empty(workbook.VBProject.VBComponents);
            Assert.Equal(new[] { "sales:xlSheetVisible", "sales (2):xlSheetHidden" }, SheetNames(workbook));
            Assert.Equal("sales", ((Worksheet)workbook.ActiveSheet).Name);
        }

        [Theory]
        [InlineData("Sub Macro1()\nEnd Sub", VBAExecuteState.STATE.NoEntry)]
        [InlineData("Sub Main()\n    MsgBox \"done\"\nEnd Sub", VBAExecuteState.STATE.HasMsgBox)]
        [InlineData("Sub Main()\n    On Error Resume Next\nEnd Sub", VBAExecuteState.STATE.HasErrorHandler)]
        [InlineData("Sub Main()\n    ActiveChart.Location Where:=xlLocationAsNewSheet\nEnd Sub", VBAExecuteState.STATE.HasIndependentChart)]
        public async Task CodeThatBreaksARuleIsRefusedWithItsMessage(string code, VBAExecuteState.STATE expected)
        {
            Workbook workbook = Host.Start();

            VBAExecuteState state = await new VBAService(workbook).ExecuteAsync(code);

            Assert.Equal(expected, state.State);
            Assert.False(string.IsNullOrEmpty(state.Message));
            Assert.Equal(new[] { "sales:xlSheetVisible" }, SheetNames(workbook));
        }

        [Fact]
        public async Task ConfirmDropsTheStoredCopiesAndKeepsTheResult()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, false);

            service.DumpTempStoredSheets();

            AssertOnlySales(workbook, 10);
        }

        [Fact]
        public async Task RejectRestoresTheValuesFromBeforeTheRun()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, false);

            service.RestoreSheets();

            AssertOnlySales(workbook, 3.0);
        }

        [Fact]
        public async Task RejectingAWorkflowRecoversTheBackedUpSheetsUnderTheirNames()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, true);

            service.RestoreSheets();
            service.RecoverSheets();

            AssertOnlySales(workbook, 3.0);
        }

        [Fact]
        public async Task ConfirmingAWorkflowLeavesNoBackupBehind()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, true);

            service.DumpBackupSheets();

            AssertOnlySales(workbook, 10);
        }

        /// <summary>
        /// Runs the code as the chat does, or as a workflow's step after the backup, then changes B2 as the code would.
        /// </summary>
        private static async Task<VBAService> RunAndChange(Workbook workbook, bool inWorkflow)
        {
            var service = new VBAService(workbook);
            if (inWorkflow)
            {
                service.BackupSheets();
            }
            await service.ExecuteAsync(MainCode);
            if (inWorkflow)
            {
                service.DumpTempStoredSheets();
            }
            Sales(workbook).Cells[2, 2].Value2 = 10;
            return service;
        }

        private static void AssertOnlySales(Workbook workbook, object b2)
        {
            Assert.Equal(new[] { "sales:xlSheetVisible" }, SheetNames(workbook));
            Assert.Equal(b2, Sales(workbook).Cells[2, 2].Value2);
        }
    }
}
