/*
 * Builds a PowerPoint deck from a JSON array of metric objects by opening a template through
 * Office interop and adding slides for each metric: one per chart, picture or deck entry, and one
 * or more per table. PowerPointExport drives the run. It finds three named custom layouts and
 * records where each layout's text shapes sit. For each metric it adds a slide, fills that slide's
 * text shapes by matching position and type against those records, then draws a chart, picture or
 * table. Chart data goes into the chart's embedded Excel sheet, either as one block from
 * CreateSheetDataFromJArray or as separate bubble series. New slides go at the end, at positions
 * taken from slideCount, so slideCount must stay equal to the number of slides as slides are added
 * and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MSPowerPointEnums = Microsoft.Office.Interop.PowerPoint;
using MSOfficeEnums = Microsoft.Office.Core;
using MSExcelEnums = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace OfficeExport
{
    /// <summary>
    /// Holds one parsed JSON input and the template and output paths; each PowerPointExport call
    /// starts its own PowerPoint instance, resets slideCount from the opened template, and quits
    /// PowerPoint at the end.
    /// </summary>
    class Exporter
    {
        /// <summary>
        /// Each element is cast to JObject during export, so every element must be an object with a
        /// "type" string and a "placeholders" object; most types also read "data", and tables also
        /// read "metaData.columns".
        /// </summary>
        private JArray jsonData;
        /// <summary>
        /// Opened as an untitled copy, so the template file itself is never the save target; its
        /// first slide is deleted before metrics are added.
        /// </summary>
        private String pathToTemplate;
        private String saveFile;
        /// <summary>
        /// Number of slides in the open presentation during an export; chart and deck cases insert
        /// at slideCount + 1 after incrementing, and the table methods increment it once per slide
        /// they keep.
        /// </summary>
        private int slideCount;

        /// <summary>
        /// Reads and parses the whole JSON file here, so a missing file or malformed JSON fails at
        /// construction rather than during export; a root that is not an array makes the JArray
        /// cast throw InvalidCastException.
        /// </summary>
        public Exporter(String pathToJSONFile, String pathToTemplate, String saveFile)
        {
            this.pathToTemplate = pathToTemplate;
            using (StreamReader sr = File.OpenText(pathToJSONFile))
            {
                this.jsonData = (JArray)JToken.ReadFrom(new JsonTextReader(sr));
            }
            this.saveFile = saveFile;
        }

        /// <summary>
        /// Runs one export from start to finish: start PowerPoint, open the template, add slides
        /// for the metrics in array order, save to saveFile, then close and quit. A metric whose
        /// layout is missing from the template, or whose type has no case in the switch, adds no
        /// slide and raises no error.
        /// </summary>
        public void PowerPointExport()
        {
            //Open a new application
            MSPowerPointEnums.Application powerpointapp = new MSPowerPointEnums.Application();

            Console.WriteLine("Application started");

            //Open a powerpoint presentation template
            MSPowerPointEnums.Presentations ppPresSet;
            ppPresSet = powerpointapp.Presentations;

            Console.WriteLine("Presentation Set set");

            MSPowerPointEnums.Presentation ppPresenatation;
            try
            {
                // The tri-state arguments open the template read-write, as an untitled copy, and
                // with a window; a failure is logged and rethrown, so no export happens.
                ppPresenatation = ppPresSet.Open(this.pathToTemplate, MSOfficeEnums.MsoTriState.msoFalse, MSOfficeEnums.MsoTriState.msoTrue, MSOfficeEnums.MsoTriState.msoTrue);
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.WriteLine("Presentation template open failed");
                throw;
            }

            Console.WriteLine("Presentation template opened");

            // The presentation is closed and PowerPoint quit even when a metric fails.
            try
            {
                //Access slides within the presentation for writing
                MSPowerPointEnums.Slides ppSlides = ppPresenatation.Slides;
                // Removes the template's first slide before anything is added, so the slideCount
                // taken below counts only the slides that remain.
                ppSlides[1].Delete();
                MSPowerPointEnums.Slide ppSlide;

                // Layout names must match exactly, including case; a null result turns off every
                // metric type that needs that layout instead of failing the export.
                MSPowerPointEnums.CustomLayout deckLayout = FindObnoliaCustomLayout(ppPresenatation.SlideMaster.CustomLayouts, "obnoliaDeck");
                // Built once per layout and reused for every slide made from it; the keys are the
                // texts shown in the layout's shapes, and each metric's "placeholders" object must
                // use those texts as property names.
                Dictionary<string, ShapeLocation> deckPlaceholders = GetPlaceholderShapeDictionary(deckLayout);
                MSPowerPointEnums.CustomLayout chartLayout = FindObnoliaCustomLayout(ppPresenatation.SlideMaster.CustomLayouts, "obnoliaChart");
                Dictionary<string, ShapeLocation> chartPlaceholders = GetPlaceholderShapeDictionary(chartLayout);
                MSPowerPointEnums.CustomLayout tableLayout = FindObnoliaCustomLayout(ppPresenatation.SlideMaster.CustomLayouts, "obnoliaTable");
                Dictionary<string, ShapeLocation> tablePlaceholders = GetPlaceholderShapeDictionary(tableLayout);
                //Write data to those slides

                slideCount = ppSlides.Count;
                // Metrics are handled in array order, so slide order follows the JSON order.
                for (int i = 0; i < this.jsonData.Count; i++)
                {
                    var metric = (JObject)jsonData.ElementAt(i);

                    string metricType = (string)metric["type"];
                    JObject placeholderValues = (JObject)metric["placeholders"];

                    // There is no default case, so an unknown type adds nothing.
                    switch (metricType)
                    {
                        case "deck":
                            // Without the deck layout the metric is skipped and slideCount stays
                            // unchanged; deck slides only receive placeholder text.
                            if (deckLayout == null)
                            {
                                break;
                            }
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, deckLayout);
                            SearchAndReplacePlacholderText(ppSlide, deckPlaceholders, placeholderValues);
                            break;

                        case "png":
                            // Base64 image bytes; read before the layout check but used only after
                            // a slide has been added.
                            String dataFromDB = (String)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            // The footer is switched on for every chart-layout slide, including
                            // picture slides; deck and table slides keep whatever the layout sets.
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateImageForPowerPointSlide(ppSlide, dataFromDB);
                            break;

                        // The chart cases differ only in the Excel chart type they pass; all share
                        // chartLayout and chartPlaceholders and the same slide-adding steps.
                        case "radarChart":
                            JArray radarChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, radarChartData, MSOfficeEnums.XlChartType.xlRadar);
                            break;

                        case "columnChart":
                            JArray columnChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, columnChartData, MSOfficeEnums.XlChartType.xlColumnClustered);
                            break;

                        // Both type names fall into the same case, so they render as the same
                        // plain line chart.
                        case "lineChartWithCategories":
                        case "lineChart":
                            JArray lineChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount += 1;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, lineChartData, MSOfficeEnums.XlChartType.xlLine);
                            break;
                        // Pie is the only type for which CreateChartForPowerPointSlide reads
                        // series along rows rather than columns.
                        case "pieChart":
                            JArray pieChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, pieChartData, MSOfficeEnums.XlChartType.xlPie);
                            break;
                        case "stackedAreaChart":
                            JArray stackedAreaData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedAreaData, MSOfficeEnums.XlChartType.xlAreaStacked);
                            break;
                        case "stackedAreaPercentChart":
                            JArray stackedAreaPercentData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedAreaPercentData, MSOfficeEnums.XlChartType.xlAreaStacked100);
                            break;
                        // Bubble data takes its own path, which splits the rows into several named
                        // series instead of writing one block of cells.
                        case "bubbleChart":
                            JArray bubbleChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateBubbleChartForPowerPointSlide(ppSlide, bubbleChartData);
                            break;
                        case "stackedColumnChart":
                            JArray stackedColumnData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedColumnData, MSOfficeEnums.XlChartType.xlColumnStacked);
                            break;
                        case "stackedColumnPercentChart":
                            JArray stackedColumnPercentData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedColumnPercentData, MSOfficeEnums.XlChartType.xlColumnStacked100);
                            break;
                        case "barChart":
                            JArray barChartData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, barChartData, MSOfficeEnums.XlChartType.xlBarClustered);
                            break;
                        case "stackedBarChart":
                            JArray stackedBarData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedBarData, MSOfficeEnums.XlChartType.xlBarStacked);
                            break;
                        case "stackedBarPercentChart":
                            JArray stackedBarPercentData = (JArray)metric["data"];
                            if (chartLayout == null)
                                break;
                            slideCount++;
                            ppSlide = ppSlides.AddSlide(slideCount, chartLayout);
                            ppSlide.HeadersFooters.Footer.Visible = MSOfficeEnums.MsoTriState.msoTrue;
                            SearchAndReplacePlacholderText(ppSlide, chartPlaceholders, placeholderValues);
                            CreateChartForPowerPointSlide(ppSlide, stackedBarPercentData, MSOfficeEnums.XlChartType.xlBarStacked100);
                            break;

                        // "metaData.columns" lists each column's id, title and width. CreateTable
                        // adds the slide or slides and updates slideCount itself, which is why
                        // this case does not increment it.
                        case "table":
                            JArray tableData = (JArray)metric["data"];
                            JArray columnData = (JArray)metric["metaData"]["columns"];
                            if (tableLayout != null)
                                CreateTable(ppSlides, tableLayout, columnData, tableData, tablePlaceholders, placeholderValues);
                            break;
                    }
                }

                // Forces a collection and waits for finalizers, so runtime wrappers for COM
                // objects that are no longer referenced are released before the save.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // The third argument embeds TrueType fonts in the saved file.
                ppPresenatation.SaveAs(saveFile, MSPowerPointEnums.PpSaveAsFileType.ppSaveAsDefault, MSOfficeEnums.MsoTriState.msoTrue);
            }
            finally
            {
                // Close does not write to the template, which was opened as an untitled copy; only
                // SaveAs above produced a file.
                ppPresenatation.Close();
                powerpointapp.Quit();
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; the first matching layout wins, and null is
        /// returned when none matches.
        /// </summary>
        private MSPowerPointEnums.CustomLayout FindObnoliaCustomLayout(MSPowerPointEnums.CustomLayouts customLayouts, String layoutName)
        {
            foreach (MSPowerPointEnums.CustomLayout customLayout in customLayouts)
            {
                if (customLayout.Name.Equals(layoutName))
                {
                    return customLayout;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps each text-bearing shape on a layout to its position, size, type and font size,
        /// keyed by the text it shows. A null layout gives null, which never reaches
        /// SearchAndReplacePlacholderText because every caller checks the layout for null first.
        /// </summary>
        private Dictionary<String, ShapeLocation> GetPlaceholderShapeDictionary(MSPowerPointEnums.CustomLayout customLayout)
        {
            if (customLayout == null)
            {
                return null;
            }
            Dictionary<String, ShapeLocation> layoutPlaceholders = new Dictionary<string, ShapeLocation>();
            foreach (MSPowerPointEnums.Shape shape in customLayout.Shapes)
            {
                // Shapes without text are skipped, so a layout placeholder must show its key text,
                // for example "metricName", to be found later.
                if (shape.HasTextFrame == MSOfficeEnums.MsoTriState.msoTrue && shape.TextFrame.HasText == MSOfficeEnums.MsoTriState.msoTrue)
                {
                    // When two shapes show the same text, only the first in Shapes order is
                    // recorded and renamed.
                    if (!layoutPlaceholders.ContainsKey(shape.TextFrame.TextRange.Text))
                    {
                        layoutPlaceholders.Add(shape.TextFrame.TextRange.Text, new ShapeLocation
                        {
                            Top = shape.Top,
                            Left = shape.Left,
                            Width = shape.Width,
                            Height = shape.Height,
                            FontSize = shape.TextFrame.TextRange.Font.Size,
                            Type = shape.Type
                        });
                        // Renames the layout shape after its text; matching in this class still
                        // uses geometry and type, not this name.
                        shape.Name = shape.TextFrame.TextRange.Text;
                    }
                }
            }
            return layoutPlaceholders;
        }

        /// <summary>
        /// For each property of the metric's "placeholders" object that names a recorded layout
        /// text, every slide shape with exactly the recorded top, left, height, width and type gets
        /// its whole text replaced. Properties with no matching layout text are ignored. The float
        /// comparison is exact, so a slide shape that was moved or resized no longer matches.
        /// </summary>
        private void SearchAndReplacePlacholderText(MSPowerPointEnums.Slide ppSlide, Dictionary<String, ShapeLocation> layoutPlaceholders, JObject placeholders)
        {
            foreach (KeyValuePair<string, JToken> placeholder in placeholders)
            {
                if (layoutPlaceholders.ContainsKey(placeholder.Key))
                {
                    foreach (MSPowerPointEnums.Shape shape in ppSlide.Shapes)
                    {
                        ShapeLocation shapeInfo = layoutPlaceholders[placeholder.Key];
                        if(shapeInfo.Top == shape.Top && shapeInfo.Left == shape.Left && shapeInfo.Height == shape.Height && shapeInfo.Width == shape.Width && shapeInfo.Type == shape.Type)
                        {
                            // For a string value ToString gives the bare text without quotes; an
                            // object or array value would be written as JSON text.
                            shape.TextFrame.TextRange.Text = placeholders[placeholder.Key].ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a bubble chart whose series come from blocks of JSON rows. Rows 0 and 1 are
        /// skipped, and each later row r is written to sheet row r - 1, with columns A, B and C
        /// used as X values, values and bubble sizes. Empty rows split the blocks: the first takes
        /// the series name from the row just above it. The next one closes the series at the row
        /// just above it and starts a new series whose points begin at JSON row r + 4. Data ending
        /// without a closing empty row is closed at its last row.
        /// </summary>
        private void CreateBubbleChartForPowerPointSlide(MSPowerPointEnums.Slide ppSlide, JArray data)
        {
            MSPowerPointEnums.Shape pptChartShape = ppSlide.Shapes.AddChart2(chartType: MSOfficeEnums.XlChartType.xlBubble);
            MSPowerPointEnums.Chart pptChart = pptChartShape.Chart;
            pptChart.HasTitle = true;
            MSPowerPointEnums.ChartData xlChartData = pptChart.ChartData;
            MSPowerPointEnums.SeriesCollection seriesCollection = pptChart.SeriesCollection();

            MSExcelEnums.Workbook xlChartWorkBook = xlChartData.Workbook;
            // Alerts and screen updating are turned off on the chart's Excel instance while cells
            // are written.
            xlChartWorkBook.Application.DisplayAlerts = false;
            xlChartWorkBook.Application.ScreenUpdating = false;

            MSExcelEnums.Worksheet xlChartWorkSheet = xlChartWorkBook.Worksheets[1];

            int i = 0;
            Boolean titleLabelFlag = true;
            // Clears whatever the new chart's sheet already holds, so no old cells fall inside the
            // series ranges.
            xlChartWorkSheet.Cells.Clear();

            // The first series starts at sheet row 4, where JSON row 5 lands. For example, with
            // JSON row 3 as the name, row 4 empty, rows 5 to 7 as points and row 8 empty, the
            // series is named from A2 and uses A4:A6, B4:B6 and C4:C6.
            MSExcelEnums.Range labelCell = xlChartWorkSheet.Cells[4, 1];
            MSExcelEnums.Range counCell = xlChartWorkSheet.Cells[4, 2];
            MSExcelEnums.Range scoreCell = xlChartWorkSheet.Cells[4, 3];
            MSExcelEnums.Range labelEndCell, counEndCell, scoreEndCell;
            // The new chart already has a first series; it is reused for the first block, and
            // later blocks use NewSeries.
            MSPowerPointEnums.Series dataSeries = pptChart.SeriesCollection(1);
            for (int row = 0; row < data.Count; row++)
            {
                // JSON rows 0 and 1 never reach the sheet, the same as in
                // CreateSheetDataFromJArray.
                if (row > 1)
                {
                    JArray dataRow = (JArray)data[row];
                    i = dataRow.Count;
                    for (int col = 0; col < i; col++)
                    {
                        // Values are written as text; JSON row r goes to sheet row r - 1, so JSON
                        // row 2 lands in sheet row 1.
                        xlChartWorkSheet.Cells[row - 1, col + 1].Value = dataRow[col].ToString();
                    }
                    if (i == 0)
                    {
                        // titleLabelFlag alternates between empty rows: true means the next empty
                        // row names the current series, false means it closes it.
                        if (titleLabelFlag)
                        {
                            titleLabelFlag = false;
                            MSExcelEnums.Range labelTitleCell = xlChartWorkSheet.Cells[row - 2, 1];
                            dataSeries.Name = labelTitleCell.Value;
                        }
                        else
                        {
                            titleLabelFlag = true;
                            // Row - 2 is the sheet row of JSON row row - 1, the last point before
                            // this empty row.
                            labelEndCell = xlChartWorkSheet.Cells[row - 2, 1];
                            counEndCell = xlChartWorkSheet.Cells[row - 2, 2];
                            scoreEndCell = xlChartWorkSheet.Cells[row - 2, 3];

                            // Each range is passed as the worksheet name, "!", and an absolute A1
                            // address such as $A$4:$A$6 spanning the start and end cells.
                            dataSeries.XValues = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(labelCell, labelEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];
                            dataSeries.Values = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(counCell, counEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];
                            dataSeries.BubbleSizes = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(scoreCell, scoreEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];

                            
                            // The next series starts at sheet row row + 3, which is JSON row row +
                            // 4, so JSON rows row + 1 to row + 3 stay out of its ranges.
                            labelCell = xlChartWorkSheet.Cells[row + 3, 1];
                            counCell = xlChartWorkSheet.Cells[row + 3, 2];
                            scoreCell = xlChartWorkSheet.Cells[row + 3, 3];
                            // NewSeries appends an empty series; its ranges are set when its block
                            // closes.
                            dataSeries = seriesCollection.NewSeries();
                        }
                    }
                    else if (row + 1 == data.Count)
                    {
                        // Closes a final block that has no empty row after it, ending at sheet row
                        // row - 1, where the last JSON row was written.
                        labelEndCell = xlChartWorkSheet.Cells[row - 1, 1];
                        counEndCell = xlChartWorkSheet.Cells[row - 1, 2];
                        scoreEndCell = xlChartWorkSheet.Cells[row - 1, 3];

                        dataSeries.XValues = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(labelCell, labelEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];
                        dataSeries.Values = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(counCell, counEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];
                        dataSeries.BubbleSizes = xlChartWorkSheet.Name + "!" + xlChartWorkSheet.get_Range(scoreCell, scoreEndCell).Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1];
                    }
                }
            }
            // BubbleScale is a percentage of the default bubble size, so 50 draws bubbles at half
            // size.
            pptChart.ChartGroups(1).BubbleScale = 50;
            MSPowerPointEnums.Axis axis = pptChart.Axes(MSPowerPointEnums.XlAxisType.xlValue, MSPowerPointEnums.XlAxisGroup.xlPrimary);
            // Both axes start at 0 with a step of 1.
            axis.MinimumScale = 0;
            axis.MajorUnit = 1;
            MSPowerPointEnums.Axis axis1 = pptChart.Axes(MSPowerPointEnums.XlAxisType.xlCategory, MSPowerPointEnums.XlAxisGroup.xlPrimary);
            axis1.MinimumScale = 0;
            axis1.MajorUnit = 1;

            dataSeries.Select();
            pptChart.Refresh();
            // Removes the title that HasTitle = true created, leaving the chart untitled.
            pptChart.ChartTitle.Delete();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            xlChartWorkBook.Close();
            xlChartWorkBook = xlChartData.Workbook;

            GC.Collect();
            GC.WaitForPendingFinalizers();

            xlChartWorkBook.Close();
        }

        /// <summary>
        /// Draws every chart type except bubble. The metric data becomes one block of cells
        /// starting at A1 of the embedded sheet, and the chart is pointed at that block. Pie charts
        /// read series along rows and all other types read them along columns. Height and Width
        /// from CreateSheetDataFromJArray must both be at least 1 for Cells[Height, Width] to name
        /// a cell.
        /// </summary>
        private void CreateChartForPowerPointSlide(MSPowerPointEnums.Slide ppSlide, JArray data, MSOfficeEnums.XlChartType chartType)
        {
            MSPowerPointEnums.Shape pptChartShape = ppSlide.Shapes.AddChart2(chartType: chartType);
            MSPowerPointEnums.Chart pptChart = pptChartShape.Chart;
            pptChart.HasTitle = true;
            MSPowerPointEnums.ChartData xlChartData = pptChart.ChartData;

            MSExcelEnums.Workbook xlChartWorkBook = xlChartData.Workbook;
            xlChartWorkBook.Application.DisplayAlerts = false;
            xlChartWorkBook.Application.ScreenUpdating = false;

            MSExcelEnums.Worksheet xlChartWorkSheet = xlChartWorkBook.Worksheets[1];
            xlChartWorkSheet.Cells.Clear();

            SheetData sData = CreateSheetDataFromJArray(data);

            MSExcelEnums.Range rangeUpperLeft = xlChartWorkSheet.Cells[1, 1];
            // For example, 3 rows by 3 columns gives the block A1:C3.
            MSExcelEnums.Range rangeBottomRight = xlChartWorkSheet.Cells[sData.Height, sData.Width];
            MSExcelEnums.Range pptSheetData = xlChartWorkSheet.get_Range(rangeUpperLeft, rangeBottomRight);
            // The whole 2D array is assigned in one call; its dimensions equal the range's, so
            // every cell in the block gets a value.
            pptSheetData.Value2 = sData.Data;

            if (chartType == MSOfficeEnums.XlChartType.xlPie)
            {
                pptChart.SetSourceData(xlChartWorkSheet.Name + "!" + pptSheetData.Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1], MSOfficeEnums.XlRowCol.xlRows);
            }
            else
            {
                pptChart.SetSourceData(xlChartWorkSheet.Name + "!" + pptSheetData.Address[Type.Missing, Type.Missing, MSExcelEnums.XlReferenceStyle.xlA1], MSOfficeEnums.XlRowCol.xlColumns);
            }
            if (pptChart.HasTitle)
            {
                try
                {
                    pptChart.ChartTitle.Delete();
                }
                catch (Exception)
                {
                    // The ChartTitle.Delete() throws exception some times but still able to delete the title. Its a work around solution
                }
            }
            pptChart.Refresh();
            // The legend is moved to the bottom only when the chart type shows one.
            if (pptChart.HasLegend)
            {
                pptChart.Legend.Position = MSPowerPointEnums.XlLegendPosition.xlLegendPositionBottom;
            }


            GC.Collect();
            GC.WaitForPendingFinalizers();

            xlChartWorkBook.Close();
            // Releases the runtime wrapper for the workbook now rather than at the next forced
            // collection.
            if (Marshal.IsComObject(xlChartWorkBook)) Marshal.ReleaseComObject(xlChartWorkBook);
        }

        /// <summary>
        /// Decodes base64 image data, writes it to a temporary PNG file, and places it over the
        /// slide's first chart placeholder at that placeholder's position and size. If the slide
        /// has no chart placeholder, no picture is added, but the temporary file is still deleted.
        /// Invalid base64 makes Convert.FromBase64String throw FormatException before any file
        /// work.
        /// </summary>
        private void CreateImageForPowerPointSlide(MSPowerPointEnums.Slide ppSlide, String pngDataBase64)
        {
            byte[] imageBytes = Convert.FromBase64String(pngDataBase64);

            // GetTempFileName creates an empty file with a unique name, which Image.Save below
            // overwrites.
            string tempFile = Path.GetTempFileName();

            var file = new FileInfo(tempFile);

            file.Attributes = FileAttributes.Temporary;

            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                // Decoding and saving again means any format System.Drawing can read ends up in
                // the file as PNG.
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(ms))
                {
                    image.Save(tempFile, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            foreach (MSPowerPointEnums.Shape placeHolderShape in ppSlide.Shapes)
            {
                // The loop stops at the first chart placeholder, so at most one picture is added.
                if (placeHolderShape.PlaceholderFormat.Type.Equals(MSPowerPointEnums.PpPlaceholderType.ppPlaceholderChart))
                {
                    // LinkToFile false and SaveWithDocument true embed the image in the deck, so
                    // the temp file is not needed once the picture is added.
                    ppSlide.Shapes.AddPicture2(tempFile, MSOfficeEnums.MsoTriState.msoFalse, MSOfficeEnums.MsoTriState.msoTrue, placeHolderShape.Left, placeHolderShape.Top, placeHolderShape.Width, placeHolderShape.Height, MSOfficeEnums.MsoPictureCompress.msoPictureCompressDocDefault);
                    break;
                }
            }
            File.Delete(tempFile);
        }

        /// <summary>
        /// Builds the table for one metric: a header row from the column titles, then one row per
        /// data object, with each cell looked up by the column's "id". The whole table is first
        /// built on one slide so PowerPoint lays out real row heights. If these exceed the table
        /// placeholder's height, ReArrangeTable spreads the rows over as many slides as needed and
        /// this slide is deleted. Each column's "width" is a fraction of the table's width.
        /// </summary>
        private void CreateTable(MSPowerPointEnums.Slides ppSlides, MSPowerPointEnums.CustomLayout tableLayout, JArray columns, JArray data, Dictionary<String, ShapeLocation> tablePlaceholder, JObject placeholders)
        {
            // The new slide goes at the end of the deck.
            int nextSlideIndex = slideCount+1;
            int columnsCount = columns.Count;
            int tableRowCount = data.Count;
            float cellFontSize = 10;
            float ppTablePlaceholderHeight = 0;

            MSPowerPointEnums.Slide ppSlide = ppSlides.AddSlide(nextSlideIndex, tableLayout);
            // Uses the font size of the layout shape whose text is "tablePlaceholder", or 10 when
            // no slide shape matches it; this replaces the 10 set above.
            cellFontSize = GetTableCellFontSize(ppSlide, tablePlaceholder);

            // Stays 0 when the slide has no table placeholder.
            foreach (MSPowerPointEnums.Shape placeHolderShape in ppSlide.Shapes)
            {
                if (placeHolderShape.PlaceholderFormat.Type == MSPowerPointEnums.PpPlaceholderType.ppPlaceholderTable)
                {
                    ppTablePlaceholderHeight = placeHolderShape.Height;
                    break;
                }
            }

            // Position and size are omitted, so the table gets PowerPoint's default bounds; the
            // extra row holds the header.
            MSPowerPointEnums.Shape tableShape = ppSlide.Shapes.AddTable(tableRowCount + 1, columnsCount);
            MSPowerPointEnums.Table tableData = tableShape.Table;

            var tableColum = tableData.Columns;

            float tableWidth = tableShape.Width;
            
            int i = 0;

            foreach (MSPowerPointEnums.Column col in tableColum)
            {
                // For example, width 0.25 on a 600-point table gives a 150-point column; fractions
                // are not normalized, so a sum other than 1 makes the table wider or narrower than
                // its default width.
                float colWidth = (float)columns[i]["width"] * tableWidth;
                col.Width = colWidth;
                tableData.Cell(1, i + 1).Shape.TextFrame.TextRange.Font.Size = cellFontSize;
                tableData.Cell(1, i + 1).Shape.TextFrame.TextRange.Text = columns[i]["title"].ToString();
                i++;
            }


            // JSON row r fills table row r + 2, because table rows are 1-based and row 1 is the
            // header.
            for (int i_curJSONrow = 0; i_curJSONrow < tableRowCount; i_curJSONrow++)
            {
                var row = (JObject)data[i_curJSONrow];
                i = 0;
                foreach (MSPowerPointEnums.Column col in tableColum)
                {
                    var id = columns[i]["id"].ToString();
                    // The cell text is the row object's property named by the column id; a string
                    // value is written without quotes.
                    tableData.Cell(i_curJSONrow + 2, i + 1).Shape.TextFrame.TextRange.Text = row[id].ToString();
                    // Tags are converted only after the text is set, since ConvertFontTags works
                    // on the cell's current text.
                    ConvertFontTags(tableData.Cell(i_curJSONrow + 2, i + 1).Shape.TextFrame.TextRange, cellFontSize);
                    i++;
                }
            }

            // Sums the heights of all tableRowCount + 1 rows (header included) as laid out after
            // the text and font changes.
            if (calculateTableHeight(tableData, tableRowCount + 1) > ppTablePlaceholderHeight)
            {
                // The split slides are inserted after this full slide, and ReArrangeTable copies
                // cells from this slide's table, so the slide can be deleted only after it
                // returns; deleting it moves the split slides up by one. slideCount was never
                // incremented for this slide, so it still equals the number of slides afterwards.
                ReArrangeTable(ppSlides, tableData, tableLayout, ppTablePlaceholderHeight, columns, nextSlideIndex + 1, tablePlaceholder, placeholders);
                ppSlide.Delete();
                return;
            }
            // When the table fits, the slide is kept, its placeholders are filled, and it is
            // counted.
            SearchAndReplacePlacholderText(ppSlide, tablePlaceholder, placeholders); 
            slideCount++;
        }

        /// <summary>
        /// Copies the rows of fullTable onto new table slides starting at nextSlideIndex, each with
        /// a copy of the header row, and adds a slide whenever the next row would push the running
        /// height past tablePlaceholderHeight. Heights come from fullTable, whose columns use the
        /// same width fractions. Text moves through TextRange Copy and Paste on the clipboard, so
        /// bold and italic from ConvertFontTags go with it. Example: with a 300-point limit, a
        /// 30-point header and 100-point rows, each slide holds two rows, because 230 fits and 330
        /// does not.
        /// </summary>
        private void ReArrangeTable(MSPowerPointEnums.Slides ppSlides, MSPowerPointEnums.Table fullTable, MSPowerPointEnums.CustomLayout tableLayout, float tablePlaceholderHeight, JArray columns, int nextSlideIndex, Dictionary<String, ShapeLocation> tablePlaceholder, JObject placeholders)
        {
            // Kept so the slides added here can be numbered at the end.
            int tableStartIndex = nextSlideIndex;
            float curSlideTableHgt = 0;           
            int tableColumnCount = columns.Count();
            // The running height starts at the header's height, since every slide repeats the
            // header.
            curSlideTableHgt = fullTable.Rows[1].Height;

            //Create a new table in the layout
            MSPowerPointEnums.Slide ppSlide = ppSlides.AddSlide(nextSlideIndex, tableLayout);
            // One row for the header; data rows are appended with Rows.Add.
            MSPowerPointEnums.Shape tableShape = ppSlide.Shapes.AddTable(1, tableColumnCount);
            MSPowerPointEnums.Table curSlideTable = tableShape.Table;
            float curSlideTblWight;

            SearchAndReplacePlacholderText(ppSlide, tablePlaceholder, placeholders);

            //Fix column width
            curSlideTblWight = tableShape.Width;
            for (int i_curSlideTableColumn = 1; i_curSlideTableColumn <= tableColumnCount; i_curSlideTableColumn++)
            {
                float colWidth = (float)columns[i_curSlideTableColumn - 1]["width"] * curSlideTblWight;
                curSlideTable.Columns[i_curSlideTableColumn].Width = colWidth;

                fullTable.Rows[1].Cells[i_curSlideTableColumn].Shape.TextFrame.TextRange.Copy();
                curSlideTable.Rows[1].Cells[i_curSlideTableColumn].Shape.TextFrame.TextRange.Paste();
            }

            // nextSlideIndex and slideCount move together, once per slide added.
            nextSlideIndex++;
            slideCount++;

            Boolean isHeaderRow = true;
            // Row 1 of fullTable is the header, which was already copied, so the first row is
            // skipped.
            foreach (MSPowerPointEnums.Row row in fullTable.Rows)
            {
                if (isHeaderRow)
                {
                    isHeaderRow = false;
                    continue;
                }

                // The check runs before the row is added, so each slide's rows fit under the limit
                // unless the header and one row together exceed it.
                if (curSlideTableHgt + row.Height > tablePlaceholderHeight)
                {
                    // A fresh slide starts again from the header's height.
                    curSlideTableHgt = fullTable.Rows[1].Height;
                    
                    //Add a new slide
                    ppSlide = ppSlides.AddSlide(nextSlideIndex, tableLayout);
                    tableShape = ppSlide.Shapes.AddTable(1, tableColumnCount);
                    curSlideTable = tableShape.Table;

                    SearchAndReplacePlacholderText(ppSlide, tablePlaceholder, placeholders);

                    curSlideTblWight = tableShape.Width;

                    //Fix column widths
                    for (int i_curSlideTableColumn = 1; i_curSlideTableColumn <= tableColumnCount; i_curSlideTableColumn++)
                    {
                        float colWidth = (float)columns[i_curSlideTableColumn - 1]["width"] * curSlideTblWight;
                        curSlideTable.Columns[i_curSlideTableColumn].Width = colWidth;

                        fullTable.Rows[1].Cells[i_curSlideTableColumn].Shape.TextFrame.TextRange.Copy();
                        curSlideTable.Rows[1].Cells[i_curSlideTableColumn].Shape.TextFrame.TextRange.Paste();
                    }

                    nextSlideIndex++;

                    slideCount++;
                }

                curSlideTableHgt = curSlideTableHgt + row.Height;

                // Rows.Add appends at the bottom of the current slide's table.
                MSPowerPointEnums.Row curSliderTableRow = curSlideTable.Rows.Add();


                //Copy Contents
                int i_col = 1;
                // Cells are copied in column order into the new row, which has the same column
                // count.
                foreach (MSPowerPointEnums.Cell row_cell in row.Cells)
                {
                    row_cell.Shape.TextFrame.TextRange.Copy();
                    curSliderTableRow.Cells[i_col].Shape.TextFrame.TextRange.Paste();
                    i_col++;
                }
            }
            // The count equals the number of slides added, since nextSlideIndex moved once per
            // slide; the full-table slide still sits just before tableStartIndex, so these indexes
            // point at the split slides.
            AddSlideNumberToSlides(ppSlides, tablePlaceholder, tableStartIndex, nextSlideIndex - tableStartIndex);
        }

        /// <summary>
        /// Sums the heights of rows 1 through rowIndex, so rowIndex is a 1-based count, not a
        /// single row; for example rowIndex 3 adds rows 1, 2 and 3.
        /// </summary>
        private float calculateTableHeight(MSPowerPointEnums.Table ppTable, int rowIndex)
        {
            float tableHeight = 0;
            for(int i = 1; i <= rowIndex; i++)
            {
                tableHeight = tableHeight + ppTable.Rows[i].Height;
            }
            return tableHeight;
        }

        /// <summary>
        /// Appends " - i of n" to the metric name on each of tableSlideCount slides starting at the
        /// 1-based index startSlide; for example "Sales" on the second of three slides becomes
        /// "Sales - 2 of 3". The shape is found by the geometry recorded for the layout text
        /// "metricName", and nothing changes when the layout has no such text. Because it appends,
        /// it must run once, after the name has been filled in.
        /// </summary>
        private void AddSlideNumberToSlides(MSPowerPointEnums.Slides slides, Dictionary<String, ShapeLocation> layoutPlaceholders, int startSlide, int tableSlideCount)
        {
            for(int i = 1; i <= tableSlideCount; i++)
            {
                MSPowerPointEnums.Slide curntSide = slides._Index(startSlide - 1 + i);
                if (layoutPlaceholders.ContainsKey("metricName"))
                {
                    foreach (MSPowerPointEnums.Shape shape in curntSide.Shapes)
                    {
                        ShapeLocation shapeInfo = layoutPlaceholders["metricName"];
                        if (shapeInfo.Top == shape.Top && shapeInfo.Left == shape.Left && shapeInfo.Height == shape.Height && shapeInfo.Width == shape.Width && shapeInfo.Type == shape.Type)
                        {
                            shape.TextFrame.TextRange.Text = shape.TextFrame.TextRange.Text + " - " + i.ToString() + " of " + tableSlideCount;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the font size recorded from the layout shape whose text is "tablePlaceholder"
        /// when a slide shape matches its geometry and type, otherwise 10; the size comes from the
        /// layout, not from the slide shape.
        /// </summary>
        private float GetTableCellFontSize(MSPowerPointEnums.Slide slide, Dictionary<String, ShapeLocation> layoutPlaceholders)
        {
            float fontSize = 10;
            foreach (MSPowerPointEnums.Shape shape in slide.Shapes)
            {
                if (layoutPlaceholders.ContainsKey("tablePlaceholder"))
                {
                    ShapeLocation shapeInfo = layoutPlaceholders["tablePlaceholder"];
                    if (shapeInfo.Top == shape.Top && shapeInfo.Left == shape.Left && shapeInfo.Height == shape.Height && shapeInfo.Width == shape.Width && shapeInfo.Type == shape.Type)
                    {
                        fontSize = shapeInfo.FontSize;
                        break;
                    }
                }
            }
            return fontSize;
        }

        /// <summary>
        /// Sets the font size, turns &lt;br&gt;, &lt;br /&gt; and &lt;br/&gt; into "\n", then
        /// strips &lt;b&gt;…&lt;/b&gt; and &lt;i&gt;…&lt;/i&gt; pairs and makes the enclosed text
        /// bold or italic. Every bold pair is removed before any italic pair, because each pass
        /// checks for bold first. Formatting is applied only after all tags are gone, since each
        /// removal rewrites Text and shifts positions. A tag without its partner stays in the text
        /// as written.
        /// </summary>
        private void ConvertFontTags(MSPowerPointEnums.TextRange textRange, float cellFontSize)
        {
            textRange.Font.Size = cellFontSize;
            bool tagsLeft = false;
            textRange.Text = textRange.Text.Replace("<br>", "\n");
            textRange.Text = textRange.Text.Replace("<br />", "\n");
            textRange.Text = textRange.Text.Replace("<br/>", "\n");
            List<int[]> boldTextArr = new List<int[]>();
            List<int[]> italicTextArr = new List<int[]>();
            do
            {
                if (textRange.Text.IndexOf("<b>") >= 0 && textRange.Text.IndexOf("</b>") >= 0)
                {
                    int start = textRange.Text.IndexOf("<b>");
                    textRange.Text = textRange.Text.Remove(start, 3);
                    int end = textRange.Text.IndexOf("</b>");
                    textRange.Text = textRange.Text.Remove(end, 4);
                    // Stored as a 1-based start and a length for Characters; for example,
                    // "a<b>xy</b>z" gives start 1, then "axy</b>z" gives end 3, and [2, 2] selects
                    // "xy".
                    boldTextArr.Add(new int[] { start + 1, end - start });
                }
                else if (textRange.Text.IndexOf("<i>") >= 0 && textRange.Text.IndexOf("</i>") >= 0)
                {
                    int start = textRange.Text.IndexOf("<i>");
                    textRange.Text = textRange.Text.Remove(start, 3);
                    int end = textRange.Text.IndexOf("</i>");
                    textRange.Text = textRange.Text.Remove(end, 4);
                    italicTextArr.Add(new int[] { start + 1, end - start });
                    // Bold spans were measured with these italic tags still in the text: a tag
                    // before a span moves it left, and a tag inside it shortens it.
                    foreach (int[] bold in boldTextArr)
                    {
                        // For example, with "<b>a<i>b</i></b>", bold first gets [1, 9] on
                        // "a<i>b</i>". Removing "<i>" at 1 shrinks the span to 6 and removing
                        // "</i>" at 2 shrinks it to 2, so bold covers "ab" and italic [2, 1]
                        // covers "b".
                        foreach (int[] tag in new[] { new[] { start, 3 }, new[] { end, 4 } })
                        {
                            // Tag positions are 0-based, so they are compared with bold[0] - 1,
                            // the span's 0-based start.
                            if (tag[0] < bold[0] - 1)
                                bold[0] -= tag[1];
                            else if (tag[0] < bold[0] - 1 + bold[1])
                                bold[1] -= tag[1];
                        }
                    }
                }
                else
                {
                    tagsLeft = true;
                }
            } while (!tagsLeft);
            for (int i = 0; i < boldTextArr.Count; i++)
            {
                textRange.Characters(boldTextArr.ElementAt(i)[0], boldTextArr.ElementAt(i)[1]).Font.Bold = MSOfficeEnums.MsoTriState.msoTrue;
            }
            for (int i = 0; i < italicTextArr.Count; i++)
            {
                textRange.Characters(italicTextArr.ElementAt(i)[0], italicTextArr.ElementAt(i)[1]).Font.Italic = MSOfficeEnums.MsoTriState.msoTrue;
            }
        }

        /// <summary>
        /// Turns chart data into a rectangular table of strings. JSON rows 0 and 1 are skipped, row
        /// 2 names the columns and is also kept as the first row, and rows are taken until the
        /// first empty one. For example, two skipped rows, then ["Month","A","B"], ["Jan","1","2"],
        /// ["Feb","3","4"] and [] give Height 3 and Width 3. Header values must differ, because
        /// DataTable rejects duplicate column names, and no later row may have more values than the
        /// header.
        /// </summary>
        private SheetData CreateSheetDataFromJArray(JArray data)
        {
            int headerCount = 0;
            DataTable localData = new DataTable();
            foreach (JToken row in data)
            {
                // The columns are created before the header row itself is added below, so it
                // becomes the first data row.
                if (headerCount == 2)
                {
                    foreach (var col in row)
                    {
                        localData.Columns.Add(col.ToString());
                    }
                }

                if (headerCount >= 2)
                {
                    int colIndexCount = 0;
                    DataRow dataRow = localData.NewRow();
                    //End headers
                    if (!row.HasValues)
                    {
                        break;
                    }

                    foreach (var col in row)
                    {
                        // Values are stored as strings, and the value at position c goes to column
                        // c.
                        dataRow[colIndexCount] = col.ToString();
                        colIndexCount++;
                    }
                    localData.Rows.Add(dataRow);
                }
                headerCount++;
            }

            // Copied into an object[rows, columns] array, the form Range.Value2 takes for a block
            // write.
            object[,] pptSheetData = new object[localData.Rows.Count, localData.Columns.Count];

            for (int r = 0; r < localData.Rows.Count; r++)
            {
                var dataRow = localData.Rows[r];
                for (int c = 0; c < localData.Columns.Count; c++)
                {
                    pptSheetData[r, c] = dataRow[c];
                }
            }

            // Height includes the header row.
            return new SheetData { Height = localData.Rows.Count, Width = localData.Columns.Count, Data = pptSheetData };
        }
    }
}
