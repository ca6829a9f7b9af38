// Stands in for SpreadsheetGear.Factory, Color and Colors: the entry points that make workbook sets and workbooks,
// and the colour value cells and shapes carry.
using System.Globalization;

namespace SpreadsheetGear
{
    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet(CultureInfo culture) => new WorkbookSet(culture);

        public static IWorkbook GetWorkbook(CultureInfo culture) => GetWorkbookSet(culture).Workbooks.Add();

        public static IWorkbook GetWorkbook(string fileName, CultureInfo culture) => GetWorkbookSet(culture).Workbooks.Open(fileName);
    }

    public struct Color
    {
        private readonly int _argb;

        private Color(int argb) { _argb = argb; }

        public static Color FromArgb(int argb) => new Color(argb);

        public static Color FromArgb(int red, int green, int blue) => FromArgb(255, red, green, blue);

        public static Color FromArgb(int alpha, int red, int green, int blue) => new Color(alpha << 24 | red << 16 | green << 8 | blue);

        public int ToArgb() => _argb;

        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override bool Equals(object obj) => obj is Color c && c._argb == _argb;
        public override int GetHashCode() => _argb;

        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
    }

    public static class Colors
    {
        public static Color Transparent => Color.FromArgb(0);
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }
}
