// Stand-in for PowerPoint's table automation interface: rows whose height follows their text.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.PowerPoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Table
    {
        private readonly List<Column> columns = new List<Column>();
        [JsonProperty("rows")]
        private readonly List<Row> rows = new List<Row>();

        internal Table(int rowCount, int columnCount, float width)
        {
            for (int i = 0; i < columnCount; i++)
            {
                columns.Add(new Column { Width = width / columnCount });
            }
            for (int i = 0; i < rowCount; i++)
            {
                Rows.Add();
            }
        }

        public Columns Columns
        {
            get { return new Columns(columns); }
        }

        public Rows Rows
        {
            get { return new Rows(rows, columns.Count); }
        }

        [JsonProperty("columns")]
        private IEnumerable<float> widths
        {
            get { return columns.Select(column => column.Width); }
        }

        public Cell Cell(int Row, int Column)
        {
            return rows[Row - 1].Cells[Column];
        }
    }

    public class Columns : OneBasedList<Column>
    {
        internal Columns(List<Column> items) : base(items)
        {
        }
    }

    public class Column
    {
        public float Width { get; set; }
    }

    public class Rows : OneBasedList<Row>
    {
        private readonly int columnCount;

        internal Rows(List<Row> items, int columnCount) : base(items)
        {
            this.columnCount = columnCount;
        }

        /// <summary>
        /// Always appends at the end. PowerPoint's Rows.Add takes an optional BeforeRow to insert a
        /// row earlier.
        /// </summary>
        public Row Add()
        {
            Row row = new Row(columnCount);
            items.Add(row);
            return row;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Row
    {
        private readonly List<Cell> cells = new List<Cell>();

        internal Row(int columnCount)
        {
            for (int i = 0; i < columnCount; i++)
            {
                cells.Add(new Cell());
            }
        }

        public CellRange Cells
        {
            get { return new CellRange(cells); }
        }

        /// <summary>
        /// The tallest cell: its lines times its font size times 1.2, plus 7.2 points of margin.
        /// </summary>
        [JsonProperty("height")]
        public float Height
        {
            // Only line breaks count here, so text wider than its column adds no height.
            // PowerPoint grows the row for wrapped lines.
            get { return texts.Max(text => text.Text.Split('\n').Length * text.size * 1.2f) + 7.2f; }
        }

        [JsonProperty("cells")]
        private IEnumerable<TextRange> texts
        {
            get { return cells.Select(cell => cell.Shape.TextFrame.TextRange); }
        }
    }

    public class CellRange : OneBasedList<Cell>
    {
        internal CellRange(List<Cell> items) : base(items)
        {
        }
    }

    public class Cell
    {
        internal Cell()
        {
            Shape.TextFrame.TextRange.Font.Size = 18;
        }

        public Shape Shape { get; } = new Shape();
    }
}
