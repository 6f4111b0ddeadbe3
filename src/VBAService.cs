/*
 * Runs a VBA snippet inside the workbook and rolls sheets back when it fails. ExecuteAsync rejects
 * snippets by pattern, numbers their lines, and wraps Sub Main so errors are captured into a
 * module variable. It then loads the result into a temporary module, keeps a hidden copy of each
 * visible sheet, runs Main and reads the captured error back. Three shared collections tie the
 * sheet methods together: SheetCodeMap for per-run copies, SheetsBackup for workflow copies and
 * VBACreateSheetsCode for sheets a run added. RestoreSheets or DumpTempStoredSheets settles a run,
 * and RecoverSheets or DumpBackupSheets settles a backup.
 */
using Microsoft.Vbe.Interop;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ExcelFlow.LLM;
using Newtonsoft.Json;

namespace ExcelFlow
{
    /// <summary>
    /// Shape of the JSON built by the wrapper from AddErrorHandlingToSubroutines: Code is
    /// Err.Number, Description is Err.Description and Line is the Erl label; a Line of 0 is
    /// reported as Unknown.
    /// </summary>
    public class RuntimeError
    {
        public int Code { get; set; }
        public int Line { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// What CopySheets copies for: Store before each run, so a run can be rejected; Backup before a whole
    /// workflow, so the workflow can be rejected.
    /// </summary>
    public static class CopyOperation
    {
        /// <summary>
        /// Store entries map an original's code name to its copy's code name in SheetCodeMap;
        /// Backup entries map a copy's code name to the original's Name in SheetsBackup.
        /// </summary>
        public const string Store = "Store";
        public const string Backup = "Backup";
    }

    public class VBAService
    {
        #region const
        /// <summary>
        /// Filled by StoreSheets, read by RetrieveSheetCodeCreatedByVBA and RestoreSheets, and
        /// emptied by RestoreSheets or DumpTempStoredSheets.
        /// </summary>
        public Dictionary<string, string> SheetCodeMap = new Dictionary<string, string>();
        /// <summary>
        /// RecoverSheets gives each backup copy the name recorded here for it.
        /// </summary>
        public Dictionary<string, string> SheetsBackup = new Dictionary<string, string>();
        public List<string> VBACreateSheetsCode = new List<string>();
        private Workbook _workbook;
        private string _activeSheetName;
        /// <summary>
        /// Lines starting with any of these prefixes, compared case-insensitively after trimming,
        /// get no numeric label in EnhanceVBACodeWithLabels.
        /// </summary>
        private string[] forbiddenStartKeywords = new string[] { "Sub ", "Function ", "Public ", "Private ", "Static ", "Dim ", "，", "'", "'''", "End Sub", "End Function", "Case " };
        /// <summary>
        /// Matches an underscore followed only by whitespace at line end, the VBA line-continuation
        /// marker, so the following physical line stays unlabelled.
        /// </summary>
        private readonly Regex underscoreRegex = new Regex(@"_\s*$");
        private const string CHARACTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        #endregion

        #region Lifecycle
        public VBAService(Workbook workbook)
        {
            _workbook = workbook;
        }
        #endregion

        #region Function
        /// <summary>
        /// Probes whether Excel accepts sheet changes by moving the active sheet after itself,
        /// which keeps the order unchanged. No workbook, a chart sheet as active sheet (the cast
        /// fails) or any exception from the move gives false.
        /// </summary>
        public bool CheckBeforeExecutable()
        {
            if (_workbook == null)
            {
                return false;
            }
            try
            {
                Worksheet worksheet = (Worksheet)_workbook.ActiveSheet;
                worksheet.Move(Type.Missing, worksheet);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The checks run in order and the first match decides the result, so code containing both
        /// MsgBox and On Error reports HasMsgBox. The body has no await, so all work runs on the
        /// calling thread before the task completes.
        /// </summary>
        public async Task<VBAExecuteState> ExecuteAsync(string code)
        {
            string moduleName = RandomString(16);

            if (string.IsNullOrEmpty(code)
                || !Regex.IsMatch(code, @"Sub\s*Main\(\)(.*?)End\sSub", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                return VBAExecuteState.NoEntryState();
            }
            else if (Regex.IsMatch(code, @"ActiveChart.Location"))
            {
                return VBAExecuteState.HasIndependentChartState();
            }
            else if (Regex.IsMatch(code, @"MsgBox", RegexOptions.IgnoreCase))
            {
                return VBAExecuteState.HasMsgBoxState();
            }
            else if (Regex.IsMatch(code, @"\bOn\s+Error\b|\bErr\b", RegexOptions.IgnoreCase))
            {
                // The wrapper added later supplies On Error Resume Next and reads Err after the
                // body, so snippets with their own handling, or with Err as a whole word anywhere,
                // are turned away.
                return VBAExecuteState.HasErrorHandlerState();
            }
            else
            {
                // Reached only when every check passes; ActiveSheet.Range("A1") becomes
                // Range("A1"), which in a standard module still refers to the active sheet.
                code = Regex.Replace(code, @"ActiveSheet\.", "", RegexOptions.IgnoreCase);
            }

            if(_workbook == null)
            {
                return null;
            }

            VBProject project = null;
            VBComponent vbaModule = null;

            try
            {
                // Labels are added before the wrapper, so each Erl value maps back to the
                // snippet's own line and the wrapper's lines carry no labels.
                Tuple<Dictionary<int, string>, string> enhancedCode = EnhanceVBACodeWithLabels(code);
                Dictionary<int, string> codeLines = enhancedCode.Item1;
                string modifiedVbaCode = enhancedCode.Item2;

                string modifiedVbaCodeWithErrorHandling = AddErrorHandlingToSubroutines(modifiedVbaCode);

                project = _workbook.VBProject;
                vbaModule = project.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);
                vbaModule.Name = moduleName;
                vbaModule.CodeModule.AddFromString(modifiedVbaCodeWithErrorHandling);
                // Copies are taken after the module loads and before Main runs, so they hold the
                // pre-run state that RestoreSheets brings back.
                StoreSheets();

                Application app = Globals.ThisAddIn.Application;
                // Execute the snippet
                app.Run(moduleName + ".Main");

                // Must run after Main and before any restore, because it finds added sheets by
                // checking them against the map StoreSheets just filled.
                RetrieveSheetCodeCreatedByVBA();

                // Retrieve the result
                string result = GetVarFromVba(app, moduleName);

                if (!string.IsNullOrEmpty(result))
                {
                    result = result.Replace("，", ",");

                    RuntimeError error = JsonConvert.DeserializeObject<RuntimeError>(result);

                    // Trace: labels start at 20, so if the second labelled line fails, Erl is 21
                    // and codeLines[21] gives that line's text. A label missing from the map
                    // throws, and the general catch turns that into OtherError.
                    string line = error.Line != 0 ? codeLines[error.Line] : "Unknown";

                    string runtimeErrorMessage = string.Format("Code: {0}, Description: {1}, Line: {2}", error.Code, error.Description, line);

                    // On success nothing is restored here and the hidden copies stay recorded in
                    // SheetCodeMap.
                    RestoreSheets();

                    return VBAExecuteState.RuntimeErrorState(runtimeErrorMessage);
                }
                else
                {
                    return VBAExecuteState.SuccessState();
                }
            }
            catch (COMException)
            {
                RestoreSheets();
                return VBAExecuteState.CompileErrorState();
            }
            catch (Exception e)
            {
                RestoreSheets();
                return VBAExecuteState.OtherErrorState(e);
            }
            finally
            {
                // The temporary module is removed whatever the outcome; nothing is removed if
                // adding it failed.
                if (vbaModule != null && project != null)
                {
                    project.VBComponents.Remove(vbaModule);
                    if (Marshal.IsComObject(vbaModule))
                    {
                        Marshal.ReleaseComObject(vbaModule);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds each Sub Main() ... End Sub match with its trimmed body between On Error Resume
        /// Next and an Err.Number check. That check writes JSON holding Code, the escaped
        /// Description and the Erl label into ExcelFlowErrorInfo, which GetErrorInfo returns.
        /// Because Resume Next carries on past failing lines, the stored values are whatever Err
        /// holds after the body.
        /// </summary>
        internal string AddErrorHandlingToSubroutines(string vbaCode)
        {
            string pattern = @"Sub\s+Main\(\)(.*?)End\s+Sub";
            Regex regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);

            string errorHandlingTemplate = @"
On Error Resume Next
{Body}
If Err.Number <> 0 Then
    ExcelFlowErrorInfo = ""{""""Code"""":"" & Err.Number & "",""""Description"""":"""""" & Replace(Replace(Err.Description, ""\"", ""\\""), """""""", ""\"""""") & """""",""""Line"""":"" & Erl & ""}""
End If
";
            string modifiedCode = regex.Replace(vbaCode, match =>
            {
                string content = match.Groups[1].Value.Trim();
                string specificHandling = errorHandlingTemplate.Replace("{Body}", content);

                return "Sub Main()" + specificHandling + "End Sub";
            });

            // 在模块开头声明错误信息变量，在末尾添加 GetErrorInfo 返回它（无错误时为空）
            modifiedCode = "Private ExcelFlowErrorInfo As String" + Environment.NewLine + modifiedCode + Environment.NewLine
                + "Function GetErrorInfo() As String" + Environment.NewLine
                + "    GetErrorInfo = ExcelFlowErrorInfo" + Environment.NewLine
                + "End Function" + Environment.NewLine;

            return modifiedCode;
        }

        /// <summary>
        /// A null or whitespace-only result, or a failed call, gives null, which ExecuteAsync
        /// treats as success.
        /// </summary>
        private string GetVarFromVba(Application app, string moduleName)
        {
            try
            {
                object result = app.Run(moduleName + ".GetErrorInfo");
                if (result != null && !result.ToString().Trim().Equals(string.Empty))
                {
                    return result.ToString();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private string RandomString(int length)
        {
            Random rng = new Random();
            StringBuilder sb = new StringBuilder(length);

            for (int i = 0; i < length; i++)
            {
                int index = rng.Next(CHARACTERS.Length);
                sb.Append(CHARACTERS[index]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prefixes each labelable line with a number starting at 20 and rising by one, and returns
        /// those numbers mapped to the trimmed original lines. Example: for Sub Main(),
        /// Range("A1").Value = 1, x = 1 / 0, End Sub, the Sub and End Sub lines stay bare and the
        /// two assignments become 20 and 21.
        /// </summary>
        internal Tuple<Dictionary<int, string>, string> EnhanceVBACodeWithLabels(string vbaCode)
        {
            Dictionary<int, string> lineDictionary = new Dictionary<int, string>();
            StringBuilder enhancedCode = new StringBuilder();

            string[] lines = vbaCode.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
            int lineNumber = 20;
            bool isPreviousLineUnderscored = false;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                // 检查是否应该跳过当前行
                if (isPreviousLineUnderscored || string.IsNullOrEmpty(trimmedLine) || IsForbiddenLine(trimmedLine))
                {
                    // A continuation line is part of the statement before it, so a label there
                    // would break the statement; it is copied unchanged.
                    enhancedCode.AppendLine(line);
                }
                else
                {
                    // 在行首加上 VBA 行号（Erl 报告它）并记录显示行号
                    string displayedLineNumber = string.Format("{0} {1}", lineNumber, line);
                    lineDictionary.Add(lineNumber, trimmedLine); // 存储原始代码行，而非已修改行
                    enhancedCode.AppendLine(displayedLineNumber);
                    lineNumber++;
                }

                // 检查当前行是否以下划线结尾
                isPreviousLineUnderscored = underscoreRegex.IsMatch(line);
            }

            return new Tuple<Dictionary<int, string>, string>(lineDictionary, enhancedCode.ToString());
        }

        private bool IsForbiddenLine(string line)
        {
            foreach (var keyword in forbiddenStartKeywords)
            {
                if (line.TrimStart().StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 拷贝当前工作簿中的所有未隐藏工作表，并记录到对应字典中
        /// </summary>
        public void CopySheets(string operation)
        {
            try
            {
                // Copying activates the new sheet, so the current name is kept for
                // ResetActiveSheet at the end.
                _activeSheetName = ((Worksheet)_workbook.ActiveSheet).Name;

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    // Hidden sheets are skipped, which also skips copies this loop has already
                    // made and hidden.
                    if (worksheet.Visible != XlSheetVisibility.xlSheetHidden && !SheetsBackup.Keys.Contains(worksheet.CodeName))
                    {
                        VBProject project = _workbook.VBProject;
                        List<string> sheetCodeNamesBeforeCopy = GetSheetCodeNames(_workbook);

                        // copy
                        worksheet.Copy(Type.Missing, worksheet);

                        Worksheet tempWorksheet = GetNewestSheetByComparingSheetCodeNames(_workbook, sheetCodeNamesBeforeCopy);

                        if (tempWorksheet != null)
                        {
                            tempWorksheet.Visible = XlSheetVisibility.xlSheetHidden;

                            if (operation == CopyOperation.Store)
                            {
                                SheetCodeMap.Add(worksheet.CodeName, tempWorksheet.CodeName);
                            }
                            else if (operation == CopyOperation.Backup)
                            {
                                // The original's Name is kept rather than its CodeName, because
                                // RecoverSheets renames the copy back to it.
                                SheetsBackup.Add(tempWorksheet.CodeName, worksheet.Name);
                            }

                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure only the map for this operation is emptied before the error is
                // rethrown wrapped; the active sheet is not reset on this path.
                if (operation == CopyOperation.Store)
                {
                    SheetCodeMap.Clear();
                } 
                else if (operation == CopyOperation.Backup)
                {
                    SheetsBackup.Clear();
                }

                throw new InvalidOperationException("Failed to copy sheets due to an error.", ex);
            }

            ResetActiveSheet();
        }

        private List<string> GetSheetCodeNames(Workbook workbook)
        {
            List<string> existingSheetCodeNames = new List<string>();
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                existingSheetCodeNames.Add(worksheet.CodeName);
            }
            return existingSheetCodeNames;
        }

        /// <summary>
        /// Returns null when no new code name appears, and CopySheets then records nothing for that
        /// sheet.
        /// </summary>
        private Worksheet GetNewestSheetByComparingSheetCodeNames(Workbook workbook, List<string> previousSheetCodeNames)
        {
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                if (!previousSheetCodeNames.Contains(worksheet.CodeName))
                {
                    // 找到拷贝出来的工作表
                    return worksheet;
                }
            }
            return null;
        }

        /// <summary>
        /// 在执行VBA代码前保存当前Sheet名称 或 在VBA代码执行结束后确保保留被操作的Sheet名称
        /// </summary>
        public void StoreSheets()
        {
            // Clearing first keeps Add from meeting a code name left over from an earlier run.
            SheetCodeMap.Clear();

            CopySheets(CopyOperation.Store);
        }

        public void BackupSheets()
        {
            SheetsBackup.Clear();

            CopySheets(CopyOperation.Backup);
        }

        /// <summary>
        /// Lists every worksheet whose code name is neither an original nor a copy in SheetCodeMap
        /// nor a backup copy, and treats it as added by the run.
        /// </summary>
        public void RetrieveSheetCodeCreatedByVBA()
        {
            VBACreateSheetsCode.Clear();

            try
            {
                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    if (!SheetCodeMap.Keys.Contains(worksheet.CodeName)
                     && !SheetCodeMap.Values.Contains(worksheet.CodeName)
                     && !SheetsBackup.Keys.Contains(worksheet.CodeName))
                    {
                        VBACreateSheetsCode.Add(worksheet.CodeName);
                    }
                }
            }
            catch (Exception ex)
            {
                // 清空列表
                VBACreateSheetsCode.Clear();

                // 抛出自定义异常，携带原始异常信息
                throw new InvalidOperationException("Failed to dump sheets due to an error.", ex);
            }
        }

        /// <summary>
        /// Rolls one run back: each original is replaced by its hidden copy, which takes the
        /// original's name and is unhidden, and sheets in VBACreateSheetsCode are deleted.
        /// CopySheets put each copy right after its original, so it ends up in the original's
        /// position.
        /// </summary>
        public void RestoreSheets()
        {
            Application app = Globals.ThisAddIn.Application;
            bool originalDisplayAlerts = app.DisplayAlerts;
            try
            {
                // Because the active sheet is recorded by name, a replaced original's copy, which
                // now carries that name, is the one reactivated.
                _activeSheetName = ((Worksheet)_workbook.ActiveSheet).Name;

                // 关闭显示警告
                app.DisplayAlerts = false;

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    // 修改 VBA 中途 Copy 出来的没用的 copyX
                    if (SheetCodeMap.Keys.Contains(worksheet.CodeName))
                    {
                        // 复制的Sheet，改名后让未被修改的 SheetCodeMap.keys 对应的 worksheet 赋予对应名字，并删除被修改的 values 找到的 worksheet
                        string worksheetName = worksheet.Name;
                        worksheet.Name = RandomString(2); // 临时改名，为了避免重名

                        // 这里查找需要用Sheet CodeName 而非 Sheet Name，以防不同Workbook存在相同Sheet Name的问题
                        string unmodifiedSheetCodeName = SheetCodeMap[worksheet.CodeName];
                        // Example: an original named Data is renamed to two random letters, its
                        // copy takes the name Data and is unhidden, and then the original is
                        // deleted.
                        Worksheet unmodifiedWorksheet = SearchSheetByCodeName(_workbook, unmodifiedSheetCodeName);
                        if (unmodifiedWorksheet != null)
                        {
                            unmodifiedWorksheet.Name = worksheetName;
                            unmodifiedWorksheet.Visible = XlSheetVisibility.xlSheetVisible; // 修改未修改worksheet为可见
                        }
                        worksheet.Delete();
                    }
                    // 删除VBA中途 Add 出来的没用的 Sheet
                    else if (VBACreateSheetsCode.Contains(worksheet.CodeName))
                    {
                        worksheet.Delete();
                    }
                }
            }
            catch (Exception ex) 
            {
                throw new InvalidOperationException("Failed to restore due to an error.", ex);
            }
            finally 
            {
                // 还原显示警告（出错时也还原）
                app.DisplayAlerts = originalDisplayAlerts;
                // Both per-run collections are emptied even on failure, so a later call matches no
                // sheets until StoreSheets runs again.
                SheetCodeMap.Clear();
                VBACreateSheetsCode.Clear();
                ResetActiveSheet();
            }
        }

        /// <summary>
        /// Rolls a workflow back: backup copies are unhidden, every other visible sheet is deleted,
        /// and each copy takes back its original's name. Unhiding first keeps at least one sheet
        /// visible during deletion, which Excel requires, and deleting before renaming frees the
        /// names. Hidden sheets that are not backups are kept.
        /// </summary>
        public void RecoverSheets()
        {
            if (SheetsBackup == null || SheetsBackup.Count == 0)
            {
                return;
            }

            Application app = Globals.ThisAddIn.Application;
            bool originalDisplayAlerts = app.DisplayAlerts;
            try
            {
                _activeSheetName = ((Worksheet)_workbook.ActiveSheet).Name;

                // 关闭显示警告
                app.DisplayAlerts = false;

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    if (SheetsBackup.Keys.Contains(worksheet.CodeName))
                    {
                        worksheet.Visible = XlSheetVisibility.xlSheetVisible;
                    }
                }

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    if (!SheetsBackup.Keys.Contains(worksheet.CodeName) && worksheet.Visible != XlSheetVisibility.xlSheetHidden)
                    {
                        worksheet.Delete();
                    }
                }

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    if (SheetsBackup.Keys.Contains(worksheet.CodeName))
                    {
                        worksheet.Name = SheetsBackup[worksheet.CodeName];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to recover due to an error.", ex);
            }
            finally
            {
                // 还原显示警告（出错时也还原）
                app.DisplayAlerts = originalDisplayAlerts;
                SheetsBackup.Clear();
                ResetActiveSheet();
            }
        }


        /// <summary>
        /// 删除暂存区的所有被复制副本（只考虑Sheet名称）
        /// </summary>
        public void DumpAllCopiedSheets(string operation)
        {
            Application app = Globals.ThisAddIn.Application;
            bool originalDisplayAlerts = app.DisplayAlerts;
            try
            {
                _activeSheetName = ((Worksheet)_workbook.ActiveSheet).Name;

                // 关闭显示警告
                app.DisplayAlerts = false;

                foreach (Worksheet worksheet in _workbook.Worksheets)
                {
                    // Store deletes the per-run copies and so keeps the run's changes; Backup
                    // deletes the backup copies.
                    if (operation == CopyOperation.Store && SheetCodeMap.Values.Contains(worksheet.CodeName))
                    {
                        worksheet.Delete();
                    }
                    else if(operation == CopyOperation.Backup && SheetsBackup.Keys.Contains(worksheet.CodeName))
                    {
                        worksheet.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to dump sheets due to an error.", ex);
            }
            finally
            {
                // 还原显示警告（出错时也还原）
                app.DisplayAlerts = originalDisplayAlerts;
                // After Store, sheets the run added are no longer tracked, so a later
                // RestoreSheets will not delete them.
                if (operation == CopyOperation.Store)
                {
                    SheetCodeMap.Clear();
                    VBACreateSheetsCode.Clear();
                }
                else if (operation == CopyOperation.Backup)
                {
                    SheetsBackup.Clear();
                }

                ResetActiveSheet();
            }
        }

        public void DumpTempStoredSheets()
        {
            if (SheetCodeMap == null || SheetCodeMap.Count == 0)
            {
                return;
            }

            DumpAllCopiedSheets(CopyOperation.Store);
        }

        public void DumpBackupSheets()
        {
            if (SheetsBackup == null || SheetsBackup.Count == 0)
            {
                return;
            }

            DumpAllCopiedSheets(CopyOperation.Backup);
        }
        public Worksheet SearchSheetByCodeName(Workbook book, string codeName)
        {
            foreach (Worksheet sheet in book.Worksheets)
            {
                if (sheet.CodeName == codeName)
                {
                    return sheet;
                }
            }
            return null;
        }

        /// <summary>
        /// Activates the workbook and then the sheet with the recorded name, ignoring activation
        /// errors. The name is always cleared, so a second call does nothing, and if no sheet
        /// carries the name nothing is activated.
        /// </summary>
        public void ResetActiveSheet()
        {
            if (string.IsNullOrEmpty(_activeSheetName))
            {
                return;
            }
            foreach (Worksheet sheet in _workbook.Worksheets)
            {
                if (sheet.Name == _activeSheetName)
                {
                    try
                    {
                        _workbook.Activate();
                        sheet.Activate();
                        break;
                    }
                    catch (Exception) 
                    {
                        break;
                    }
                    
                }
            }
            _activeSheetName = null;
        }

        #endregion
    }
}
