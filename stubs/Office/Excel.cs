// Plain stand-in for Excel's object model (Microsoft.Office.Interop.Excel is not served here and the host
// can't run on these machines). In memory, and only the members that ExcelFlow, its example and its tests
// call, under the real API's names and meaning. It interprets no VBA: Run only checks that the macro exists.
using Microsoft.Vbe.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility
    {
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2,
        xlSheetVisible = -1
    }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

    public class Application
    {
        private const int NoWindowHwnd = 65536;
        private const int ExcelError = unchecked((int)0x800A03EC);
        private int _lastHwnd = NoWindowHwnd;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;

        public Workbooks Workbooks { get; }

        public Workbook ActiveWorkbook { get; private set; }

        /// <summary>
        /// Only stored: nothing in this stub reads it, whereas Excel uses it to show or suppress
        /// prompts such as the confirmation before a sheet is deleted.
        /// </summary>
        public bool DisplayAlerts { get; set; } = true;

        /// <summary>Each workbook has a window of its own; this is the active one's handle.</summary>
        public int Hwnd => ActiveWorkbook?.WindowHwnd ?? NoWindowHwnd;

        /// <summary>Runs "Module.Name" or "Name": it must be a Sub or Function declared in a module of an open workbook.</summary>
        public object Run(object Macro)
        {
            string macro = Macro?.ToString() ?? string.Empty;
            int dot = macro.LastIndexOf('.');
            string moduleName = dot < 0 ? null : macro.Substring(0, dot);
            string procedure = Regex.Escape(macro.Substring(dot + 1));
            var declaration = new Regex(@"^\s*((Public|Private)\s+)?(Sub|Function)\s+" + procedure + @"\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            bool found = Workbooks.Cast<Workbook>()
                .SelectMany(workbook => workbook.VBProject.VBComponents.Cast<VBComponent>())
                .Any(component => (moduleName == null || string.Equals(component.Name, moduleName, StringComparison.OrdinalIgnoreCase))
                    && declaration.IsMatch(component.CodeModule.Code));
            if (!found)
            {
                throw new COMException($"Cannot run the macro '{macro}'. The macro may not be available in this workbook or all macros may be disabled.", ExcelError);
            }
            // Always null, where Excel returns the result of a Function it runs.
            return null;
        }

        internal int NextHwnd() => ++_lastHwnd;

        internal void Activate(Workbook workbook)
        {
            ActiveWorkbook = workbook;
            WorkbookActivate?.Invoke(workbook);
        }

        internal static COMException Error(string message) => new COMException(message, ExcelError);
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Workbook> _workbooks = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        /// <summary>A new workbook with one empty sheet, named as Excel names it.</summary>
        public Workbook Add()
        {
            var workbook = new Workbook(_application, "Book" + (_workbooks.Count + 1));
            workbook.Worksheets.Add("Sheet1");
            return Opened(workbook);
        }

        /// <summary>Opens a CSV file as Excel does: one sheet named after the file, numbers as numbers.</summary>
        public Workbook Open(string Filename)
        {
            var workbook = new Workbook(_application, Path.GetFileName(Filename));
            Worksheet sheet = workbook.Worksheets.Add(Path.GetFileNameWithoutExtension(Filename));
            string[] lines = File.ReadAllLines(Filename);
            for (int row = 0; row < lines.Length; row++)
            {
                List<string> fields = SplitCsvLine(lines[row]);
                for (int column = 0; column < fields.Count; column++)
                {
                    if (fields[column].Length > 0)
                    {
                        sheet.SetCell(row + 1, column + 1, double.TryParse(fields[column], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double number) ? (object)number : fields[column]);
                    }
                }
            }
            return Opened(workbook);
        }

        public IEnumerator GetEnumerator() => _workbooks.ToList().GetEnumerator();

        private Workbook Opened(Workbook workbook)
        {
            _workbooks.Add(workbook);
            workbook.Activate();
            return workbook;
        }

        private static List<string> SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }

    public class Workbook
    {
        private readonly Application _application;
        private Worksheet _activeSheet;

        internal Workbook(Application application, string name)
        {
            _application = application;
            Name = name;
            WindowHwnd = application.NextHwnd();
            Worksheets = new Sheets(this);
        }

        public string Name { get; }

        public Sheets Worksheets { get; }

        public object ActiveSheet
        {
            get => _activeSheet;
            internal set => _activeSheet = (Worksheet)value;
        }

        public VBProject VBProject { get; } = new VBProject();

        internal int WindowHwnd { get; }

        public void Activate() => _application.Activate(this);
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private int _lastCodeNumber;

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        /// <summary>Enumerates a snapshot, so sheets may be added or deleted inside a foreach.</summary>
        public IEnumerator GetEnumerator() => _sheets.ToList().GetEnumerator();

        internal Worksheet Add(string name, int position = -1)
        {
            var sheet = new Worksheet(_workbook, name, "Sheet" + ++_lastCodeNumber);
            _sheets.Insert(position < 0 ? _sheets.Count : position, sheet);
            _workbook.ActiveSheet = sheet;
            return sheet;
        }

        internal void Place(Worksheet sheet, object before, object after)
        {
            if (before == sheet || after == sheet)
            {
                return;
            }
            _sheets.Remove(sheet);
            _sheets.Insert(PositionOf(before, after), sheet);
        }

        internal int PositionOf(object before, object after)
        {
            if (before is Worksheet beforeSheet && _sheets.Contains(beforeSheet))
            {
                return _sheets.IndexOf(beforeSheet);
            }
            if (after is Worksheet afterSheet && _sheets.Contains(afterSheet))
            {
                return _sheets.IndexOf(afterSheet) + 1;
            }
            throw Application.Error("Before or After must name a sheet of this workbook.");
        }

        internal bool NameTaken(string name, Worksheet except) =>
            _sheets.Any(sheet => sheet != except && string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase));

        internal void Remove(Worksheet sheet)
        {
            if (sheet.Visible == XlSheetVisibility.xlSheetVisible && _sheets.Count(s => s.Visible == XlSheetVisibility.xlSheetVisible) == 1)
            {
                throw Application.Error("A workbook must contain at least one visible worksheet.");
            }
            _sheets.Remove(sheet);
            if (_workbook.ActiveSheet == sheet)
            {
                _workbook.ActiveSheet = _sheets.FirstOrDefault(s => s.Visible == XlSheetVisibility.xlSheetVisible);
            }
        }
    }

    public class Worksheet
    {
        private readonly Workbook _workbook;
        private readonly Dictionary<Tuple<int, int>, object> _cells = new Dictionary<Tuple<int, int>, object>();
        private string _name;

        internal Worksheet(Workbook workbook, string name, string codeName)
        {
            _workbook = workbook;
            Name = name;
            CodeName = codeName;
        }

        /// <summary>Refused, as in Excel, when another sheet of the workbook has it.</summary>
        public string Name
        {
            get => _name;
            set
            {
                // Only empty or duplicate names are refused here; Excel also refuses names over 31
                // characters or containing any of : \ / ? * [ ].
                if (string.IsNullOrEmpty(value) || _workbook.Worksheets.NameTaken(value, this))
                {
                    throw Application.Error("That name is already taken. Try a different one.");
                }
                _name = value;
            }
        }

        public string CodeName { get; }

        /// <summary>
        /// Takes any value, so the last visible sheet can be hidden; Excel throws instead.
        /// </summary>
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;

        /// <summary>
        /// Spans int.MaxValue rows and columns, whereas an Excel sheet stops at 1,048,576 rows and
        /// 16,384 columns.
        /// </summary>
        public Range Cells => new Range(this, 1, 1, int.MaxValue, int.MaxValue);

        /// <summary>From the first to the last filled cell; A1 alone on an empty sheet.</summary>
        public Range UsedRange => _cells.Count == 0
            ? new Range(this, 1, 1, 1, 1)
            : new Range(this, _cells.Keys.Min(k => k.Item1), _cells.Keys.Min(k => k.Item2),
                _cells.Keys.Max(k => k.Item1), _cells.Keys.Max(k => k.Item2));

        /// <summary>A copy with the same values, named as Excel names it, placed before or after the given sheet.</summary>
        public void Copy(object Before, object After)
        {
            int number = 2;
            while (_workbook.Worksheets.NameTaken($"{Name} ({number})", null))
            {
                number++;
            }
            // When neither Before nor After is a sheet of this workbook, PositionOf throws, where
            // Excel copies the sheet into a new workbook.
            Worksheet copy = _workbook.Worksheets.Add($"{Name} ({number})", _workbook.Worksheets.PositionOf(Before, After));
            foreach (var cell in _cells)
            {
                copy._cells.Add(cell.Key, cell.Value);
            }
        }

        /// <summary>
        /// Likewise throws when there is no sheet to place it by, where Excel moves the sheet into
        /// a new workbook.
        /// </summary>
        public void Move(object Before, object After) => _workbook.Worksheets.Place(this, Before, After);

        public void Delete() => _workbook.Worksheets.Remove(this);

        public void Activate() => _workbook.ActiveSheet = this;

        internal object GetCell(int row, int column) => _cells.TryGetValue(Tuple.Create(row, column), out object value) ? value : null;

        internal void SetCell(int row, int column, object value)
        {
            if (value == null || value as string == string.Empty)
            {
                _cells.Remove(Tuple.Create(row, column));
            }
            else
            {
                _cells[Tuple.Create(row, column)] = value;
            }
        }
    }

    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _firstRow, _firstColumn, _lastRow, _lastColumn;

        internal Range(Worksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            _sheet = sheet;
            _firstRow = firstRow;
            _firstColumn = firstColumn;
            _lastRow = lastRow;
            _lastColumn = lastColumn;
        }

        /// <summary>The cell at a 1-based row and column of this range.</summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = _firstRow + Convert.ToInt32(RowIndex) - 1, column = _firstColumn + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(_sheet, row, column, row, column);
            }
        }

        /// <summary>One cell's value, or a 1-based object[,] for several cells, as Excel gives it.</summary>
        public object Value2
        {
            get
            {
                if (_firstRow == _lastRow && _firstColumn == _lastColumn)
                {
                    return _sheet.GetCell(_firstRow, _firstColumn);
                }
                var values = (object[,])Array.CreateInstance(typeof(object),
                    new[] { _lastRow - _firstRow + 1, _lastColumn - _firstColumn + 1 }, new[] { 1, 1 });
                for (int row = _firstRow; row <= _lastRow; row++)
                {
                    for (int column = _firstColumn; column <= _lastColumn; column++)
                    {
                        values[row - _firstRow + 1, column - _firstColumn + 1] = _sheet.GetCell(row, column);
                    }
                }
                return values;
            }
            set
            {
                for (int row = _firstRow; row <= _lastRow; row++)
                {
                    for (int column = _firstColumn; column <= _lastColumn; column++)
                    {
                        // Every cell gets the same value, so an array is stored whole in each
                        // cell, whereas Excel spreads an array's elements over the range's cells.
                        _sheet.SetCell(row, column, value);
                    }
                }
            }
        }
    }
}
