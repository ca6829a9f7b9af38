// Stands in for GemBox.Spreadsheet.FontSettings: the directory the product names for fonts. It is held only: this
// stand-in measures and writes text with the machine's fonts (stubs/Shared/SystemFontResolver.cs).
namespace GemBox.Spreadsheet
{
    public static class FontSettings
    {
        public static string FontsBaseDirectory { get; set; }
    }
}
