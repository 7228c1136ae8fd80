// Stand-in for Excel's automation interface, as far as a chart's embedded workbook is used: one
// worksheet that keeps cell values, and A1 addresses of its ranges.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle
    {
        xlA1
    }

    public class Application
    {
        public bool DisplayAlerts { get; set; }
        public bool ScreenUpdating { get; set; }
    }

    public class Workbook
    {
        public Application Application { get; } = new Application();
        public Sheets Worksheets { get; } = new Sheets();

        public void Close()
        {
        }
    }

    public class Sheets
    {
        private readonly List<Worksheet> sheets = new List<Worksheet> { new Worksheet("Sheet1") };

        public Worksheet this[int Index]
        {
            get { return sheets[Index - 1]; }
        }
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int, int), object> values = new Dictionary<(int, int), object>();

        internal Worksheet(string name)
        {
            Name = name;
            Cells = new Range(this, 1, 1, int.MaxValue, int.MaxValue);
        }

        public string Name { get; }
        public Range Cells { get; }

        public Range get_Range(object Cell1, object Cell2)
        {
            Range first = (Range)Cell1;
            Range last = (Range)Cell2;
            return new Range(this, first.top, first.left, last.top, last.left);
        }

        /// <summary>
        /// The range that a reference such as "Sheet1!$A$4:$C$9" or "Sheet1!$B$2" names.
        /// </summary>
        internal Range Reference(string reference)
        {
            string[] cells = reference.Substring(reference.IndexOf('!') + 1).Replace("$", "").Split(':');
            return get_Range(Cell(cells[0]), Cell(cells[cells.Length - 1]));
        }

        private Range Cell(string a1)
        {
            int i = 0;
            int column = 0;
            for (; char.IsLetter(a1[i]); i++)
            {
                column = column * 26 + a1[i] - 'A' + 1;
            }
            return Cells[int.Parse(a1.Substring(i)), column];
        }
    }

    public class Range
    {
        private readonly Worksheet sheet;
        internal readonly int top, left, bottom, right;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
        {
            this.sheet = sheet;
            this.top = top;
            this.left = left;
            this.bottom = bottom;
            this.right = right;
        }

        /// <summary>
        /// The cell at 1-based row and column, counted from this range's top-left cell.
        /// </summary>
        public Range this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(sheet, top + RowIndex - 1, left + ColumnIndex - 1, top + RowIndex - 1, left + ColumnIndex - 1); }
        }

        /// <summary>
        /// The top-left cell's value. Text that reads as a number is kept as a number, as typed.
        /// </summary>
        public dynamic Value
        {
            get { return Get(0, 0); }
            set { Set(0, 0, (object)value); }
        }

        /// <summary>
        /// All values of the range as a 2-D array; a 2-D array set here fills the range from its
        /// top-left cell.
        /// </summary>
        public object Value2
        {
            get
            {
                object[,] data = new object[bottom - top + 1, right - left + 1];
                for (int r = 0; r < data.GetLength(0); r++)
                {
                    for (int c = 0; c < data.GetLength(1); c++)
                    {
                        data[r, c] = Get(r, c);
                    }
                }
                return data;
            }
            set
            {
                object[,] data = (object[,])value;
                for (int r = 0; r < data.GetLength(0); r++)
                {
                    for (int c = 0; c < data.GetLength(1); c++)
                    {
                        Set(r, c, data[r, c]);
                    }
                }
            }
        }

        public RangeAddress Address
        {
            get { return new RangeAddress(this); }
        }

        public void Clear()
        {
            foreach (var cell in sheet.values.Keys.Where(cell => cell.Item1 >= top && cell.Item1 <= bottom && cell.Item2 >= left && cell.Item2 <= right).ToList())
            {
                sheet.values.Remove(cell);
            }
        }

        private object Get(int r, int c)
        {
            object value;
            sheet.values.TryGetValue((top + r, left + c), out value);
            return value;
        }

        private void Set(int r, int c, object value)
        {
            double number;
            if (value == null || value is DBNull)
            {
                sheet.values.Remove((top + r, left + c));
            }
            else
            {
                sheet.values[(top + r, left + c)] = value is string && double.TryParse((string)value, out number) ? number : value;
            }
        }
    }

    /// <summary>
    /// A range's address, read as Address[RowAbsolute, ColumnAbsolute, ReferenceStyle]: always
    /// absolute, such as "$A$4:$C$9", or "$A$4" for one cell.
    /// </summary>
    public class RangeAddress
    {
        private readonly Range range;

        internal RangeAddress(Range range)
        {
            this.range = range;
        }

        public string this[object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle]
        {
            get
            {
                string first = Cell(range.top, range.left);
                string last = Cell(range.bottom, range.right);
                return first == last ? first : first + ":" + last;
            }
        }

        private static string Cell(int row, int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                letters = (char)('A' + (column - 1) % 26) + letters;
            }
            return "$" + letters + "$" + row;
        }
    }
}
