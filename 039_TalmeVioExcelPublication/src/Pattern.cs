namespace TalmeVio.Excel.Publication
{
    /// <summary>
    /// A fill pattern that the published workbook's styles use: Excel's pattern number and the pattern colour.
    /// Styling lists each pair once; the publisher sends them on so the server can draw the pattern images.
    /// </summary>
    public struct Pattern
    {
        public int patternID;
        public string colour;
    }
}
