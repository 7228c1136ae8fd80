// Stand-in for PowerPoint's chart automation interface: a chart drawn from the cells of its
// embedded Excel stand-in workbook, saved with its series resolved to values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum XlLegendPosition
    {
        xlLegendPositionRight,
        xlLegendPositionBottom
    }

    public enum XlAxisType
    {
        xlCategory,
        xlValue
    }

    public enum XlAxisGroup
    {
        xlPrimary
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Chart
    {
        [JsonProperty("type")]
        private readonly XlChartType type;
        [JsonProperty("series")]
        internal readonly List<Series> series = new List<Series>();
        private readonly ChartGroup group = new ChartGroup { BubbleScale = 100 };
        private readonly Dictionary<(XlAxisType, XlAxisGroup), Axis> axes = new Dictionary<(XlAxisType, XlAxisGroup), Axis>();

        internal Chart(XlChartType type)
        {
            this.type = type;
            HasLegend = true;
            series.Add(new Series(this));
        }

        [JsonProperty("hasTitle")]
        public bool HasTitle { get; set; }
        public bool HasLegend { get; set; }
        public Legend Legend { get; } = new Legend();
        public ChartData ChartData { get; } = new ChartData();

        public ChartTitle ChartTitle
        {
            get { return new ChartTitle(this); }
        }

        [JsonProperty("legend", NullValueHandling = NullValueHandling.Include)]
        private XlLegendPosition? legend
        {
            get { return HasLegend ? Legend.Position : (XlLegendPosition?)null; }
        }

        [JsonProperty("bubbleScale")]
        private int bubbleScale
        {
            get { return group.BubbleScale; }
        }

        public SeriesCollection SeriesCollection()
        {
            return new SeriesCollection(this);
        }

        public Series SeriesCollection(int Index)
        {
            return series[Index - 1];
        }

        /// <summary>
        /// Index is ignored and every call returns the one group, unlike PowerPoint, which returns
        /// the group at Index.
        /// </summary>
        public ChartGroup ChartGroups(int Index)
        {
            return group;
        }

        public Axis Axes(XlAxisType Type, XlAxisGroup AxisGroup)
        {
            if (!axes.ContainsKey((Type, AxisGroup)))
            {
                axes[(Type, AxisGroup)] = new Axis();
            }
            return axes[(Type, AxisGroup)];
        }

        /// <summary>
        /// Empty here, because series hold values copied when XValues, Values or SetSourceData are
        /// set. Later cell edits do not reach the chart, unlike PowerPoint, where series stay
        /// linked to the sheet.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Replaces the series with those of the sheet range that Source names. By columns, each
        /// column after the first is a series named by its top cell, with the first column below
        /// the top row as categories; by rows, the same with rows and columns swapped.
        /// </summary>
        public void SetSourceData(string Source, XlRowCol PlotBy)
        {
            object[,] cells = (object[,])Resolve(Source);
            bool byRows = PlotBy == XlRowCol.xlRows;
            Func<int, int, object> cell = (s, k) => byRows ? cells[s, k] : cells[k, s];
            int length = cells.GetLength(byRows ? 1 : 0);
            series.Clear();
            for (int s = 1; s < cells.GetLength(byRows ? 0 : 1); s++)
            {
                series.Add(new Series(this)
                {
                    Name = Convert.ToString(cell(s, 0)),
                    XValues = Enumerable.Range(1, length - 1).Select(k => cell(0, k)).ToArray(),
                    Values = Enumerable.Range(1, length - 1).Select(k => cell(s, k)).ToArray()
                });
            }
        }

        /// <summary>
        /// The cell values that a sheet reference such as "Sheet1!$A$4:$A$6" names; any other
        /// value stays as it is.
        /// </summary>
        internal object Resolve(object reference)
        {
            return reference is string ? ChartData.Workbook.Worksheets[1].Reference((string)reference).Value2 : reference;
        }
    }

    /// <summary>
    /// The workbook is available without calling ChartData.Activate, which PowerPoint needs before
    /// Workbook can be read.
    /// </summary>
    public class ChartData
    {
        public Excel.Workbook Workbook { get; } = new Excel.Workbook();
    }

    public class ChartTitle
    {
        private readonly Chart chart;

        internal ChartTitle(Chart chart)
        {
            this.chart = chart;
        }

        public void Delete()
        {
            chart.HasTitle = false;
        }
    }

    public class Legend
    {
        public XlLegendPosition Position { get; set; }
    }

    public class ChartGroup
    {
        public int BubbleScale { get; set; }
    }

    public class Axis
    {
        public double MinimumScale { get; set; }
        public double MajorUnit { get; set; }
    }

    public class SeriesCollection
    {
        private readonly Chart chart;

        internal SeriesCollection(Chart chart)
        {
            this.chart = chart;
        }

        public Series NewSeries()
        {
            Series series = new Series(chart);
            chart.series.Add(series);
            return series;
        }
    }

    /// <summary>
    /// XValues, Values and BubbleSizes take a sheet reference and keep the values it names.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Series
    {
        private readonly Chart chart;
        private object[] xValues, values, bubbleSizes;

        internal Series(Chart chart)
        {
            this.chart = chart;
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("categories")]
        public object XValues
        {
            get { return xValues; }
            set { xValues = Resolve(value); }
        }

        [JsonProperty("values")]
        public object Values
        {
            get { return values; }
            set { values = Resolve(value); }
        }

        [JsonProperty("bubbleSizes")]
        public object BubbleSizes
        {
            get { return bubbleSizes; }
            set { bubbleSizes = Resolve(value); }
        }

        public void Select()
        {
        }

        private object[] Resolve(object reference)
        {
            return ((IEnumerable)chart.Resolve(reference)).Cast<object>().ToArray();
        }
    }
}
