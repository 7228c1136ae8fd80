// Stand-in for the shared Office types of PowerPoint's and Excel's automation interfaces: only
// the enum members that OfficeExport uses.
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoFalse,
        msoTrue
    }

    public enum MsoShapeType
    {
        msoPlaceholder,
        msoChart,
        msoTable,
        msoPicture
    }

    public enum MsoPictureCompress
    {
        msoPictureCompressDocDefault
    }

    public enum XlChartType
    {
        xlColumnClustered,
        xlColumnStacked,
        xlColumnStacked100,
        xlBarClustered,
        xlBarStacked,
        xlBarStacked100,
        xlLine,
        xlPie,
        xlRadar,
        xlAreaStacked,
        xlAreaStacked100,
        xlBubble
    }

    public enum XlRowCol
    {
        xlRows,
        xlColumns
    }
}
