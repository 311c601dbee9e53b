// Stand-in for Microsoft Excel and its interop assembly, which this machine has neither of: one
// worksheet held in memory, with only the members that SettingsSpreadSheetCreator calls. It opens
// CSV and XML Spreadsheet 2003 files (values only) and saves both. Locked, Hidden, Insert and
// Delete act on the columns a range covers, as the program uses them on whole columns. Validation
// and protection are written to the file but not enforced; AutoFit and colours change nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Holds one sheet behind the Excel interop shapes: Workbooks.Open parses a file into a
    /// Worksheet, Range objects read and change its cells and columns, and _Workbook.SaveAs writes
    /// the sheet back out.
    /// </summary>
    public enum XlDVType { xlValidateWholeNumber, xlValidateDecimal, xlValidateList }
    public enum XlDVAlertStyle { xlValidAlertStop }
    public enum XlFormatConditionOperator { xlBetween, xlGreaterEqual }
    public enum XlFileFormat { xlCSV, xlXMLSpreadsheet }
    public enum XlPlatform { xlWindows }
    public enum XlCorruptLoad { xlRepairFile }
    public enum XlSaveAsAccessMode { xlExclusive }
    public enum XlSaveConflictResolution { xlLocalSessionChanges }

    public class Application
    {
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>Nothing runs outside this process, so there is nothing to end.</summary>
        public void Quit() { }
    }

    [ProgId("Excel.Application.15")]
    public class ApplicationClass : Application { }

    public class Workbooks
    {
        /// <summary>Reads a .csv file as CSV, any other as XML Spreadsheet 2003.</summary>
        public _Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            // The format is chosen by the extension alone, and Format, Delimiter, ReadOnly and
            // Password are ignored, while Excel honours them.
            bool csv = Path.GetExtension(Filename).Equals(".csv", StringComparison.OrdinalIgnoreCase);
            return new _Workbook(csv ? Worksheet.FromCsv(File.ReadAllText(Filename)) : Worksheet.FromXml(XDocument.Load(Filename)));
        }
    }

    public class _Workbook
    {
        public Sheets Worksheets { get; }

        internal _Workbook(Worksheet sheet)
        {
            Worksheets = new Sheets(sheet);
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            Worksheet sheet = (Worksheet)Worksheets.get_Item(1);
            // Only xlCSV gives CSV, and every other FileFormat gives XML Spreadsheet 2003; the
            // password arguments are ignored, while Excel saves in the format asked for and
            // applies passwords.
            if (Equals(FileFormat, XlFileFormat.xlCSV))
                File.WriteAllText((string)Filename, sheet.ToCsv());
            else
                sheet.ToXml().Save((string)Filename);
        }

        /// <summary>The workbook holds no file open, so closing it releases nothing.</summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }

    public class Sheets
    {
        private readonly List<Worksheet> _sheets;

        internal Sheets(params Worksheet[] sheets)
        {
            _sheets = new List<Worksheet>(sheets);
        }

        [IndexerName("_Default")]
        public object this[object Index] => get_Item(Index);

        /// <summary>
        /// Only a position counting from 1 works here, because a sheet name throws in
        /// Convert.ToInt32; Excel also accepts a name.
        /// </summary>
        public object get_Item(object Index) => _sheets[Convert.ToInt32(Index) - 1];
    }

    public class _Worksheet { }

    public class Worksheet : _Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        static readonly XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet", x = "urn:schemas-microsoft-com:office:excel";

        internal class Column
        {
            public bool Locked = true, Hidden;
            public Dictionary<int, Cell> Cells = new Dictionary<int, Cell>();
        }

        internal class Cell
        {
            public string Value, NumberFormat;
            public Validation Validation;
        }

        internal readonly List<Column> ColumnList = new List<Column>();
        internal readonly Dictionary<int, Font> RowFonts = new Dictionary<int, Font>();
        private bool _protected;

        internal Column Col(int column)
        {
            while (ColumnList.Count < column)
                ColumnList.Add(new Column());
            return ColumnList[column - 1];
        }

        internal Cell At(int row, int column)
        {
            Dictionary<int, Cell> cells = Col(column).Cells;
            if (!cells.TryGetValue(row, out Cell cell))
                cells[row] = cell = new Cell();
            return cell;
        }

        internal string Get(int row, int column) =>
            column <= ColumnList.Count && ColumnList[column - 1].Cells.TryGetValue(row, out Cell cell) ? cell.Value : null;

        internal void Set(int row, int column, string value) => At(row, column).Value = value == "" ? null : value;

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);
        public Range Columns => Cells.Columns;

        /// <summary>From A1 to the last row and column that hold a value.</summary>
        public Range UsedRange
        {
            get
            {
                int rows = 1, columns = 1;
                for (int c = 1; c <= ColumnList.Count; c++)
                    foreach (KeyValuePair<int, Cell> cell in ColumnList[c - 1].Cells)
                        if (cell.Value.Value != null)
                        {
                            rows = Math.Max(rows, cell.Key);
                            columns = Math.Max(columns, c);
                        }
                return new Range(this, 1, 1, rows, columns);
            }
        }

        public void Protect(object Password, object DrawingObjects, object Contents, object Scenarios,
            object UserInterfaceOnly, object AllowFormattingCells, object AllowFormattingColumns,
            object AllowFormattingRows, object AllowInsertingColumns, object AllowInsertingRows,
            object AllowInsertingHyperlinks, object AllowDeletingColumns, object AllowDeletingRows,
            object AllowSorting, object AllowFiltering, object AllowUsingPivotTables)
        {
            // Only a Contents argument equal to true protects the sheet, so a missing one leaves
            // it unprotected here, while Excel treats a missing Contents as true.
            _protected = Equals(Contents, true);
        }

        public void Unprotect(object Password)
        {
            // The password is ignored, so a wrong one still unprotects the sheet, while Excel
            // raises an error for it.
            _protected = false;
        }

        internal static Worksheet FromCsv(string text)
        {
            Worksheet sheet = new Worksheet();
            StringBuilder field = new StringBuilder();
            int row = 1, column = 1;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    field.Append(text[++i]);
                else if (c == '"')
                    quoted = !quoted;
                else if (quoted || (c != ',' && c != '\n' && c != '\r'))
                    field.Append(c);
                else if (c != '\r')
                {
                    if (field.Length > 0)
                        sheet.Set(row, column, field.ToString());
                    field.Clear();
                    if (c == ',')
                        column++;
                    else
                    {
                        row++;
                        column = 1;
                    }
                }
            }
            if (field.Length > 0)
                sheet.Set(row, column, field.ToString());
            return sheet;
        }

        internal static Worksheet FromXml(XDocument doc)
        {
            Worksheet sheet = new Worksheet();
            int row = 0;
            foreach (XElement r in doc.Descendants(ss + "Worksheet").First().Descendants(ss + "Row"))
            {
                row = (int?)r.Attribute(ss + "Index") ?? row + 1;
                int column = 0;
                foreach (XElement c in r.Elements(ss + "Cell"))
                {
                    column = (int?)c.Attribute(ss + "Index") ?? column + 1;
                    sheet.Set(row, column, (string)c.Element(ss + "Data"));
                }
            }
            return sheet;
        }

        internal string ToCsv()
        {
            Range used = UsedRange;
            StringBuilder csv = new StringBuilder();
            for (int r = 1; r <= used.Rows.Count; r++)
            {
                IEnumerable<string> fields = Enumerable.Range(1, used.Columns.Count).Select(c => Get(r, c) ?? "");
                csv.Append(string.Join(",", fields.Select(f => f.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? f
                    : "\"" + f.Replace("\"", "\"\"") + "\"")) + "\r\n");
            }
            return csv.ToString();
        }

        internal XDocument ToXml()
        {
            Dictionary<string, XElement> styles = new Dictionary<string, XElement>();
            string Style(bool locked, bool bold, string format)
            {
                string key = locked + "|" + bold + "|" + format;
                if (!styles.ContainsKey(key))
                    styles[key] = new XElement(ss + "Style", new XAttribute(ss + "ID", "s" + (styles.Count + 1)),
                        bold ? new XElement(ss + "Font", new XAttribute(ss + "Bold", 1)) : null,
                        format != null ? new XElement(ss + "NumberFormat", new XAttribute(ss + "Format", format)) : null,
                        new XElement(ss + "Protection", new XAttribute(ss + "Protected", locked ? 1 : 0)));
                return (string)styles[key].Attribute(ss + "ID");
            }

            XElement table = new XElement(ss + "Table");
            List<XElement> validations = new List<XElement>();
            for (int c = 1; c <= ColumnList.Count; c++)
                table.Add(new XElement(ss + "Column", new XAttribute(ss + "Index", c),
                    new XAttribute(ss + "StyleID", Style(ColumnList[c - 1].Locked, false, null)),
                    ColumnList[c - 1].Hidden ? new XAttribute(ss + "Hidden", 1) : null));
            foreach (var row in ColumnList.SelectMany((column, i) => column.Cells.Select(cell => (c: i + 1, r: cell.Key, cell: cell.Value)))
                .GroupBy(cell => cell.r).OrderBy(row => row.Key))
            {
                bool bold = RowFonts.TryGetValue(row.Key, out Font font) && Equals(font.Bold, true);
                XElement rowElement = new XElement(ss + "Row", new XAttribute(ss + "Index", row.Key));
                foreach (var (c, r, cell) in row.OrderBy(cell => cell.c))
                {
                    bool number = double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                    rowElement.Add(new XElement(ss + "Cell", new XAttribute(ss + "Index", c),
                        new XAttribute(ss + "StyleID", Style(ColumnList[c - 1].Locked, bold, cell.NumberFormat)),
                        cell.Value == null ? null : new XElement(ss + "Data", new XAttribute(ss + "Type", number ? "Number" : "String"), cell.Value)));
                    if (cell.Validation?.Type != null)
                        validations.Add(cell.Validation.ToXml(x, "R" + r + "C" + c));
                }
                table.Add(rowElement);
            }
            return new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""),
                new XElement(ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ss), new XAttribute(XNamespace.Xmlns + "x", x),
                    new XElement(ss + "Styles", styles.Values),
                    new XElement(ss + "Worksheet", new XAttribute(ss + "Name", "Sheet1"),
                        _protected ? new XAttribute(ss + "Protected", 1) : null, table, validations)));
        }
    }

    /// <summary>A fixed block of cells; indexes given to it count from its top-left cell.</summary>
    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _row, _column, _lastRow, _lastColumn;

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            _sheet = sheet;
            _row = row;
            _column = column;
            _lastRow = lastRow;
            _lastColumn = lastColumn;
        }

        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = _row + Convert.ToInt32(RowIndex) - 1, column = _column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(_sheet, row, column, row, column);
            }
        }

        public Range Cells => this;
        public Range EntireColumn => new Range(_sheet, 1, _column, Worksheet.MaxRows, _lastColumn);
        public Range EntireRow => new Range(_sheet, _row, 1, _lastRow, Worksheet.MaxColumns);
        public Range Rows => new Range(_sheet, _row, _column, _lastRow, _lastColumn) { Count = _lastRow - _row + 1 };
        public Range Columns => new Range(_sheet, _row, _column, _lastRow, _lastColumn) { Count = _lastColumn - _column + 1 };
        /// <summary>
        /// Only Rows and Columns set this, so any other range reports 0, while Excel's Count gives
        /// the number of cells.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>The top-left cell's text; null or "" empties it.</summary>
        public object Value2
        {
            // This is always the stored text, so a number comes back as a string, while Excel
            // gives a double for a numeric cell.
            get => _sheet.Get(_row, _column);
            set => _sheet.Set(_row, _column, value?.ToString());
        }

        public object NumberFormat
        {
            set => _sheet.At(_row, _column).NumberFormat = value?.ToString();
        }

        public Validation Validation => _sheet.At(_row, _column).Validation ??= new Validation();
        /// <summary>
        /// Fonts are kept per row, so Bold set through any range applies to the whole of its first
        /// row, while Excel applies it to the range's cells only.
        /// </summary>
        public Font Font => _sheet.RowFonts.TryGetValue(_row, out Font font) ? font : _sheet.RowFonts[_row] = new Font();
        public Interior Interior => new Interior();

        public bool Locked
        {
            set { for (int c = _column; c <= _lastColumn; c++) _sheet.Col(c).Locked = value; }
        }

        public bool Hidden
        {
            set { for (int c = _column; c <= _lastColumn; c++) _sheet.Col(c).Hidden = value; }
        }

        /// <summary>Column widths are not kept.</summary>
        public object AutoFit() => true;

        /// <summary>Inserts empty columns here; the columns from here on move right. Past the last column
        /// that holds anything, every column is empty already.</summary>
        public object Insert(object Shift, object CopyOrigin)
        {
            for (int c = _column; c <= _lastColumn && _column <= _sheet.ColumnList.Count; c++)
                _sheet.ColumnList.Insert(_column - 1, new Worksheet.Column());
            return true;
        }

        /// <summary>Deletes these columns; the columns after them move left.</summary>
        public object Delete(object Shift)
        {
            for (int c = _column; c <= _lastColumn && _column <= _sheet.ColumnList.Count; c++)
                _sheet.ColumnList.RemoveAt(_column - 1);
            return true;
        }
    }

    public class Validation
    {
        internal XlDVType? Type;
        private object _operator, _formula1, _formula2;

        public bool InCellDropdown { get; set; }
        public bool IgnoreBlank { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
        public bool ShowError { get; set; }
        public bool ShowInput { get; set; }

        public void Add(XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2)
        {
            // A second Add on the same cell replaces the first here, while Excel fails until the
            // existing validation is deleted.
            this.Type = Type;
            _operator = Operator;
            _formula1 = Formula1;
            _formula2 = Formula2;
        }

        internal XElement ToXml(XNamespace x, string range)
        {
            string Text(object formula) => Convert.ToString(formula, CultureInfo.InvariantCulture);
            bool list = Type == XlDVType.xlValidateList, between = Equals(_operator, XlFormatConditionOperator.xlBetween);
            return new XElement(x + "DataValidation", new XElement(x + "Range", range),
                new XElement(x + "Type", list ? "List" : Type == XlDVType.xlValidateDecimal ? "Decimal" : "Whole"),
                Equals(_operator, XlFormatConditionOperator.xlGreaterEqual) ? new XElement(x + "Qualifier", "GreaterOrEqual") : null,
                between ? new[] { new XElement(x + "Min", Text(_formula1)), new XElement(x + "Max", Text(_formula2)) }
                    : new[] { new XElement(x + "Value", list ? "\"" + _formula1 + "\"" : Text(_formula1)) },
                new XElement(x + "ErrorTitle", ErrorTitle), new XElement(x + "ErrorMessage", ErrorMessage));
        }
    }

    public class Font
    {
        public object Bold { get; set; }
    }

    /// <summary>Not kept: the stand-in has no colour palette.</summary>
    public class Interior
    {
        public object ColorIndex { get; set; }
    }
}
