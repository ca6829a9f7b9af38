// Stands in for SpreadsheetGear's small namespaces (Drawing, Printing, Themes, Advanced.Cells): only what the project calls.
namespace SpreadsheetGear.Drawing
{
    /// <summary>Conversions between System.Drawing colours and SpreadsheetGear colours.</summary>
    public static class Color
    {
        public static SpreadsheetGear.Color GetSpreadsheetGearColor(System.Drawing.Color color) => SpreadsheetGear.Color.FromArgb(color.ToArgb());
    }
}
namespace SpreadsheetGear.Themes
{
    public enum FontLanguageIndex { Latin }

    public interface ITheme
    {
        IFontScheme FontScheme { get; }
    }

    public interface IFontScheme
    {
        IThemeFonts MajorFont { get; }
        IThemeFonts MinorFont { get; }
    }

    public interface IThemeFonts
    {
        IThemeFont this[FontLanguageIndex index] { get; }
    }

    public interface IThemeFont
    {
        string Name { get; }
    }
}
namespace SpreadsheetGear.Advanced.Cells
{
    /// <summary>Direct access to a worksheet's cell values by zero-based row and column.</summary>
    public interface IValues
    {
        void Clear(int row, int column);
        void SetFormula(int row, int column, string formula);
        void SetLogical(int row, int column, bool value);
        void SetNumber(int row, int column, double value);
        void SetText(int row, int column, string value);
    }
}
namespace SpreadsheetGear.Data
{
    /// <summary>Callers import this namespace but call nothing in it; this one type makes the namespace exist.</summary>
    public enum SetDataFlags { None }
}
