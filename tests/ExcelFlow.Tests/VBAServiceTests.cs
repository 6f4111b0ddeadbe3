/*
 * Covers VBAService from checking the code to undoing its effects. ExecuteAsync refuses code that
 * breaks a rule before it touches the workbook; otherwise it stores a hidden copy of the sheets
 * and runs Main in a temporary module. The line-numbering and error-handling tests build the
 * module text and check that VBA would accept it and that its error JSON reads back as
 * RuntimeError. The remaining tests drive the order a run relies on: BackupSheets before a
 * workflow step, then ExecuteAsync, then either DumpTempStoredSheets or RestoreSheets, and for
 * workflows DumpBackupSheets or RecoverSheets.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ExcelFlow.Tests
{
    public class VBAServiceTests
    {
        /// <summary>
        /// Main writes 10 into B2, where the CSV holds 3, so later tests can tell whether the
        /// change was kept or undone.
        /// </summary>
        private const string MainCode = "Sub Main()\n    Range(\"B2\").Value = 10\nEnd Sub";

        /// <summary>
        /// Each sheet appears as "name:visibility", so one array compare checks both the hidden
        /// copies and their order.
        /// </summary>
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
            // The temporary module is removed after the run, leaving the project as it was.
            Assert.Empty(workbook.VBProject.VBComponents);
            // The copy stored before the run stays as a hidden "sales (2)" until it is either
            // dropped or restored from.
            Assert.Equal(new[] { "sales:xlSheetVisible", "sales (2):xlSheetHidden" }, SheetNames(workbook));
            // Storing the copy must not leave the copy active; the original sheet is active again.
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
            // A refused piece of code leaves only the original sheet, so the checks happen before
            // anything is stored.
            Assert.Equal(new[] { "sales:xlSheetVisible" }, SheetNames(workbook));
        }

        /// <summary>
        /// The code mixes For, If and Else, Select Case, Call and a second Sub, so that numbering
        /// and error handling meet every kind of block.
        /// </summary>
        private const string LoopCode = @"Sub Main()
    Dim i As Long
    For i = 2 To 5
        If Cells(i, 2).Value > 3 Then
            Cells(i, 3).Value = ""big""
        Else
            Cells(i, 3).Value = ""small""
        End If
    Next i
    Select Case Range(""B2"").Value
        Case 3
            Range(""D1"").Value = ""three""
        Case Else
            Range(""D1"").Value = ""other""
    End Select
    Call Helper
End Sub

Sub Helper()
    Range(""G1"").Value = ""done""
End Sub";

        [Fact]
        public void TheModuleCompilesAsVbaAndHandsTheRuntimeErrorToTheModel()
        {
            var service = new VBAService(Host.Start());
            // codeLines maps each number to the statement it was given; numbered is the code with
            // those numbers put in front of the statements.
            var (codeLines, numbered) = service.EnhanceVBACodeWithLabels(LoopCode);
            string module = service.AddErrorHandlingToSubroutines(numbered);
            // Lines are split on "\n" and any "\r" is trimmed, so the checks hold whether the
            // module uses LF or CRLF line ends.
            string[] lines = module.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

            // Outside procedures only declarations; no string spans lines; no number on Case or End lines.
            bool inProcedure = false;
            foreach (string line in lines)
            {
                // Between procedures only empty lines or "Private x As String" declarations are
                // allowed.
                if (Regex.IsMatch(line, @"^(Sub|Function) ")) inProcedure = true;
                else if (!inProcedure) Assert.Matches(@"^(Private \w+ As String)?$", line);
                if (Regex.IsMatch(line, @"^End (Sub|Function)$")) inProcedure = false;
                // An even number of quotes on every line means no string literal runs across a
                // line break.
                Assert.True(line.Count(c => c == '"') % 2 == 0, line);
                // A number in front of Case or End Sub is not allowed.
                Assert.DoesNotMatch(@"^\d+\s+(Case|End Sub)", line);
            }
            // Every Sub or Function that was opened must also have been closed.
            Assert.False(inProcedure);

            // Each statement of the code stands behind its number, which the line map gives back.
            string[] statements = LoopCode.Split('\n').Select(line => line.Trim())
                .Where(line => line.Length > 0 && !Regex.IsMatch(line, @"^(Sub|End Sub|Dim|Case)\b")).ToArray();
            // Comparing with Values checks both which statements got a number and their order.
            Assert.Equal(statements, codeLines.Values);
            foreach (var entry in codeLines)
            {
                // The number and the statement must make up the whole line, so the statement text
                // stays unchanged.
                Assert.Contains(lines, line => Regex.IsMatch(line, $@"^{entry.Key}\s+{Regex.Escape(entry.Value)}$"));
            }

            // Every GoTo the handling adds must have a matching "label:" line, or the module would
            // not compile.
            foreach (Match goTo in Regex.Matches(module, @"\bGoTo\s+(\w+)", RegexOptions.IgnoreCase))
            {
                Assert.Contains(lines, line => line.StartsWith(goTo.Groups[1].Value + ":"));
            }
            // The added handling starts Main with On Error Resume Next, although user code that
            // contains it is refused.
            Assert.Equal("On Error Resume Next", lines[Array.IndexOf(lines, "Sub Main()") + 1]);
            Assert.Contains("Function GetErrorInfo() As String", lines);

            // What the error block keeps, with Err and Erl filled in, is RuntimeError's JSON.
            string assignment = lines.Single(line => line.Trim().StartsWith("ExcelFlowErrorInfo = "));
            var values = new Dictionary<string, string> { ["Err.Number"] = "1004", ["Err.Description"] = @"No ""C:\data""", ["Erl"] = "21" };
            var error = JsonConvert.DeserializeObject<RuntimeError>(Concatenate(assignment.Substring(assignment.IndexOf('=') + 1), values));
            Assert.Equal((1004, @"No ""C:\data""", 21), (error.Code, error.Description, error.Line));

            // The state's message has to show the line number that the error gives.
            Assert.Contains("Line: 21", VBAExecuteState.RuntimeErrorState("Code: 1004, Line: 21").Message);
        }

        /// <summary>Evaluates the VBA that the error block uses: string literals, values, &amp; and Replace.</summary>
        private static string Concatenate(string expression, Dictionary<string, string> values)
        {
            // The tokens are string literals with "" for a quote, "Replace(", the characters ( ) ,
            // and &, and dotted names such as Err.Number.
            var tokens = new Queue<string>(Regex.Matches(expression, @"""(?:[^""]|"""")*""|Replace\(|[(),&]|[\w.]+").Cast<Match>().Select(m => m.Value));
            string Term()
            {
                // A literal loses its outer quotes and has "" turned back into one quote; any
                // other name is looked up in values, so a name that is not listed throws and fails
                // the test.
                string token = tokens.Dequeue();
                if (token.StartsWith("\"")) return token.Substring(1, token.Length - 2).Replace("\"\"", "\"");
                if (token != "Replace(") return values[token];
                // Replace takes three expressions; each Dequeue after one skips the comma or the
                // closing parenthesis that follows it.
                string text = Expression(); tokens.Dequeue();
                string find = Expression(); tokens.Dequeue();
                string replacement = Expression(); tokens.Dequeue();
                return text.Replace(find, replacement);
            }
            string Expression()
            {
                string result = Term();
                while (tokens.Count > 0 && tokens.Peek() == "&")
                {
                    tokens.Dequeue();
                    result += Term();
                }
                return result;
            }
            return Expression();
        }

        [Fact]
        public async Task ConfirmDropsTheStoredCopiesAndKeepsTheResult()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, false);

            // Dropping the stored copy after a chat run keeps the change, so B2 stays 10.
            service.DumpTempStoredSheets();

            AssertOnlySales(workbook, 10);
        }

        [Fact]
        public async Task RejectRestoresTheValuesFromBeforeTheRun()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, false);

            // Restoring from the stored copy brings back the value from the CSV. Assert.Equal on
            // object compares the type as well, so it must be the double 3.0 and not an int.
            service.RestoreSheets();

            AssertOnlySales(workbook, 3.0);
        }

        [Fact]
        public async Task RejectingAWorkflowRecoversTheBackedUpSheetsUnderTheirNames()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, true);

            // In a workflow the stored copy is already gone, so the restore is followed by
            // RecoverSheets, which brings back the backed-up sheets under their original names.
            service.RestoreSheets();
            service.RecoverSheets();

            AssertOnlySales(workbook, 3.0);
        }

        [Fact]
        public async Task ARecoveryThatFailsStillTurnsExcelsAlertsBackOn()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, true);
            // Hiding the original sheet makes RecoverSheets throw, so this checks the state it
            // leaves behind after a failure.
            Sales(workbook).Visible = XlSheetVisibility.xlSheetHidden;

            Assert.Throws<InvalidOperationException>(() => service.RecoverSheets());

            // Excel's alerts must be turned back on even though the recovery threw.
            Assert.True(Globals.ThisAddIn.Application.DisplayAlerts);
        }

        [Fact]
        public async Task ConfirmingAWorkflowLeavesNoBackupBehind()
        {
            Workbook workbook = Host.Start();
            VBAService service = await RunAndChange(workbook, true);

            // Confirming a workflow deletes the backup copies and keeps the changed value.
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
                // The backup has to come before ExecuteAsync, so it holds the values from before
                // the run.
                service.BackupSheets();
            }
            await service.ExecuteAsync(MainCode);
            if (inWorkflow)
            {
                // A workflow step drops its stored copy right after the run, leaving only the
                // backup for recovery.
                service.DumpTempStoredSheets();
            }
            // Cells[2, 2] is B2; writing 10 here gives the confirm and reject paths a change to
            // keep or undo.
            Sales(workbook).Cells[2, 2].Value2 = 10;
            return service;
        }

        private static void AssertOnlySales(Workbook workbook, object b2)
        {
            Assert.Equal(new[] { "sales:xlSheetVisible" }, SheetNames(workbook));
            // Value2 is compared as an object, so both the number and its type have to match.
            Assert.Equal(b2, Sales(workbook).Cells[2, 2].Value2);
        }
    }
}
