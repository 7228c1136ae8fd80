namespace OfficeExport
{
    /// <summary>
    /// A block of chart data ready to be written to a worksheet: Height rows by Width columns.
    /// </summary>
    class SheetData
    {
        public int Height { get; set; }
        public int Width { get; set; }
        public object[,] Data { get; set; }
    }
}
