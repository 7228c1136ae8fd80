using MSOfficeEnums = Microsoft.Office.Core;

namespace OfficeExport
{
    /// <summary>
    /// Position, size, font size and shape type of a layout placeholder. Slide shapes are matched
    /// to the placeholder by these values.
    /// </summary>
    class ShapeLocation
    {
        public float Top { get; set; }
        public float Left { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float FontSize { get; set; }
        public MSOfficeEnums.MsoShapeType Type { get; set; }
    }
}
