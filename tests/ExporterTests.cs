using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OfficeExport
{
    public class ExporterTests
    {
        /// <summary>
        /// Runs the export on the given metrics with the shipped template and returns the saved deck.
        /// </summary>
        private static JObject Export(string metrics)
        {
            // GetTempFileName creates both files empty, so the exporter writes over an existing
            // output file.
            string json = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            File.WriteAllText(json, metrics);
            new Exporter(json, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Default.json"), output).PowerPointExport();
            return JObject.Parse(File.ReadAllText(output));
        }

        private static JToken Placeholder(JToken slide, string type)
        {
            // Single fails the test if a slide has no shape of the type, or more than one.
            return slide["shapes"].Single(shape => (string)shape["placeholder"] == type);
        }

        private static JToken Shape(JToken slide, string type)
        {
            return slide["shapes"].Single(shape => (string)shape["type"] == type);
        }

        private static void AssertJson(string expected, JToken actual)
        {
            // Both sides are reserialized and compared as text, so property order and number form
            // count. For example, 120.0 does not match 120.
            Assert.Equal(JToken.Parse(expected).ToString(), actual.ToString());
        }

        [Fact]
        public void DeckMetricsBecomeTextSlidesInOrder()
        {
            // The gauge metric is expected to give no slide, and the owner placeholder no shape.
            // Only the two deck slides remain, each with just its title and body.
            JArray slides = (JArray)Export(@"[
                { type: 'deck', placeholders: { metricName: 'First', metricDescription: 'One', owner: 'nobody' } },
                { type: 'gauge', placeholders: { metricName: 'Unknown' } },
                { type: 'deck', placeholders: { metricName: 'Second', metricDescription: 'Two' } } ]")["slides"];

            Assert.Equal(new[] { "obnoliaDeck", "obnoliaDeck" }, slides.Select(slide => (string)slide["layout"]));
            Assert.Equal(new[] { "First", "Second" }, slides.Select(slide => (string)Placeholder(slide, "ppPlaceholderTitle")["text"]));
            Assert.Equal(new[] { "One", "Two" }, slides.Select(slide => (string)Placeholder(slide, "ppPlaceholderBody")["text"]));
            Assert.All(slides, slide => Assert.Equal(2, slide["shapes"].Count()));
        }

        [Fact]
        public void ColumnChartHasASeriesPerColumnUpToTheFirstEmptyRow()
        {
            // Rows here are title, unit, column headers, then data. The empty row ends the data,
            // so the Q3 row after it must not appear in any series.
            JToken slide = Export(@"[{ type: 'columnChart', placeholders: { metricName: 'Sales' }, data: [
                ['Sales'], ['k EUR'], ['Quarter', 'Sales', 'Costs'], ['Q1', '120', '80'], ['Q2', '150', '95'], [], ['Q3', '1', '2'] ] }]")["slides"][0];

            Assert.Equal("obnoliaChart", (string)slide["layout"]);
            Assert.True((bool)slide["footer"]);
            Assert.Equal("Sales", (string)Placeholder(slide, "ppPlaceholderTitle")["text"]);
            JToken chart = Shape(slide, "msoChart")["chart"];
            Assert.Equal("xlColumnClustered", (string)chart["type"]);
            Assert.False((bool)chart["hasTitle"]);
            Assert.Equal("xlLegendPositionBottom", (string)chart["legend"]);
            AssertJson(@"[{ name: 'Sales', categories: ['Q1', 'Q2'], values: [120.0, 150.0] },
                          { name: 'Costs', categories: ['Q1', 'Q2'], values: [80.0, 95.0] }]", chart["series"]);
        }

        [Fact]
        public void PieChartHasASeriesPerRow()
        {
            // Pie data is plotted by rows. Each data row becomes a series named by its first cell,
            // and the header row after its first cell gives the categories.
            JToken chart = Shape(Export(@"[{ type: 'pieChart', placeholders: { metricName: 'Regions' }, data: [
                ['Regions'], [''], ['Region', 'North', 'South'], ['Q1', '70', '50'], ['Q2', '60', '40'] ] }]")["slides"][0], "msoChart")["chart"];

            Assert.Equal("xlPie", (string)chart["type"]);
            AssertJson(@"[{ name: 'Q1', categories: ['North', 'South'], values: [70.0, 50.0] },
                          { name: 'Q2', categories: ['North', 'South'], values: [60.0, 40.0] }]", chart["series"]);
        }

        [Fact]
        public void BubbleChartHasASeriesPerBlock()
        {
            // Each block starts with its name row and a blank row, then a header row and data
            // rows, and runs until an empty row. Team A has two points and Team B three.
            JToken chart = Shape(Export(@"[{ type: 'bubbleChart', placeholders: { metricName: 'Projects' }, data: [
                ['Projects'], [''],
                ['Team A'], [], ['Effort', 'Value', 'Size'], ['1', '2', '3'], ['2', '3', '4'], [],
                ['Team B'], [], ['Effort', 'Value', 'Size'], ['3', '1', '2'], ['4', '2', '5'], ['5', '6', '7'] ] }]")["slides"][0], "msoChart")["chart"];

            Assert.Equal("xlBubble", (string)chart["type"]);
            Assert.Equal(50, (int)chart["bubbleScale"]);
            // Effort, Value and Size become categories, values and bubble sizes, in that order.
            AssertJson(@"[{ name: 'Team A', categories: [1.0, 2.0], values: [2.0, 3.0], bubbleSizes: [3.0, 4.0] },
                          { name: 'Team B', categories: [3.0, 4.0, 5.0], values: [1.0, 2.0, 6.0], bubbleSizes: [2.0, 5.0, 7.0] }]", chart["series"]);
        }

        [Fact]
        public void TableThatFitsTakesTitlesWidthsTemplateFontAndMarkup()
        {
            // The data object lists status before team. The expected cells follow the metaData
            // column order instead.
            JArray slides = (JArray)Export(@"[{ type: 'table', placeholders: { metricName: 'Teams' },
                metaData: { columns: [{ id: 'team', title: 'Team', width: 0.25 }, { id: 'status', title: 'Status', width: 0.75 }] },
                data: [{ status: 'a<i>b</i><br>c <b>d', team: '<b>Alpha</b>' }] }]")["slides"];

            JToken slide = slides.Single();
            Assert.Equal("obnoliaTable", (string)slide["layout"]);
            Assert.Equal("Teams", (string)Placeholder(slide, "ppPlaceholderTitle")["text"]);
            JToken table = Shape(slide, "msoTable")["table"];
            // The fractions 0.25 and 0.75 of the 600-point table give widths of 150 and 450.
            AssertJson("[150.0, 450.0]", table["columns"]);
            AssertJson(@"[{ height: 21.6, cells: [{ fontSize: 12.0, bold: [], italic: [], text: 'Team' },
                                                  { fontSize: 12.0, bold: [], italic: [], text: 'Status' }] },
                          { height: 36.0, cells: [{ fontSize: 12.0, bold: [[1, 5]], italic: [], text: 'Alpha' },
                                                  { fontSize: 12.0, bold: [], italic: [[2, 1]], text: 'ab\nc <b>d' }] }]", table["rows"]);
        }

        [Fact]
        public void TallTableIsSpreadOverNumberedSlides()
        {
            // At the template's font size a header is 21.6 points and each row 50.4: the header and
            // five rows fit in the 300-point placeholder, the sixth row does not.
            string rows = string.Join(",", Enumerable.Range(1, 6).Select(n => "{ team: 'T" + n + "', status: 'a<br>b<br>c' }"));
            // The trailing deck metric checks that slides after a split table keep their order.
            JArray slides = (JArray)Export(@"[{ type: 'table', placeholders: { metricName: 'Teams' },
                metaData: { columns: [{ id: 'team', title: 'Team', width: 0.5 }, { id: 'status', title: 'Status', width: 0.5 }] },
                data: [" + rows + @"] },
                { type: 'deck', placeholders: { metricName: 'After' } }]")["slides"];

            Assert.Equal(new[] { "obnoliaTable", "obnoliaTable", "obnoliaDeck" }, slides.Select(slide => (string)slide["layout"]));
            // A split table's title gets its page and page count appended.
            Assert.Equal(new[] { "Teams - 1 of 2", "Teams - 2 of 2", "After" }, slides.Select(slide => (string)Placeholder(slide, "ppPlaceholderTitle")["text"]));
            var tables = slides.Take(2).Select(slide => Shape(slide, "msoTable")["table"]["rows"]).ToList();
            // The header row repeats at the top of each part.
            Assert.All(tables, table => Assert.Equal("Team", (string)table[0]["cells"][0]["text"]));
            // All six rows appear once, in order, across the two parts.
            Assert.Equal(Enumerable.Range(1, 6).Select(n => "T" + n), tables.SelectMany(table => table.Skip(1).Select(row => (string)row["cells"][0]["text"])));
        }

        [Fact]
        public void PngMetricBecomesAPictureInTheChartPlaceholder()
        {
            string png;
            // A 5 by 3 image, so the size check below shows the picture bytes survive the export
            // intact.
            using (Bitmap bitmap = new Bitmap(5, 3))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                png = Convert.ToBase64String(stream.ToArray());
            }

            JToken slide = Export("[{ type: 'png', placeholders: { metricName: 'Logo' }, data: '" + png + "' }]")["slides"][0];

            Assert.Equal("obnoliaChart", (string)slide["layout"]);
            Assert.True((bool)slide["footer"]);
            Assert.Equal("Logo", (string)Placeholder(slide, "ppPlaceholderTitle")["text"]);
            JToken picture = Shape(slide, "msoPicture");
            // The picture takes the exporter's position and size, not the image's own 5 by 3
            // pixels.
            Assert.Equal(new[] { 40f, 140f, 880f, 360f }, new[] { "left", "top", "width", "height" }.Select(side => (float)picture[side]));
            using (Image image = Image.FromStream(new MemoryStream((byte[])picture["picture"])))
            {
                Assert.Equal(new Size(5, 3), image.Size);
            }
        }
    }
}
