using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>
    /// Defines the base CellFormat properties for the TalmeVio Model
    /// </summary>
    public interface ICellFormat
    {
        /// <summary>
        ///  Gets/sets the background colour of the cell.
        /// </summary>
        Color BackColor { get; set; }

        /// <summary>
        /// Gets/sets the bold state of the cell.
        /// </summary>
        CellFormat.DoFormatting Bold { get; set; }

        /// <summary>
        /// Gets/sets the strikethrough state of the cell.
        /// </summary>
        CellFormat.DoFormatting Strikethrough { get; set; }

        /// <summary>
        /// Sets border styles on a range.
        /// </summary>
        IBorders Borders { get; }

        /// <summary>
        /// Application Font of the Cell
        /// </summary>
        string FontFamily { get; set; }

        /// <summary>
        /// Gets/sets the point size of the font.
        /// </summary>
        int FontSize { get; set; }

        /// <summary>
        /// Gets/sets the foreground (font) colour of the cell.
        /// </summary>
        Color ForeColor { get; set; }

        /// <summary>
        /// Indent Level as an integer.  (This is generic between Grids and Excel)
        /// </summary>
        int IndentLevel { get; set; }

        /// <summary>
        /// Gets/sets the Italic status of the cell.
        /// </summary>
        CellFormat.DoFormatting Italic { get; set; }

        /// <summary>
        ///  Sets the number format to be applied to all members of the cell.
        /// </summary>
        string NumberFormat { get; set; }

        /// <summary>
        /// Gets/sets the horizonal alignment pf the contents of the cells.
        /// </summary>
        CellFormat.HorizontalAlignments TextAlignment { get; set; }

        /// <summary>
        /// Gets/sets the underline status of the cell contents.
        /// </summary>
        CellFormat.DoFormatting Underline { get; set; }

        /// <summary>
        /// Gets/sets the text wrap format of the cell contents.
        /// </summary>
        CellFormat.DoFormatting WrapText { get; set; }

        /// <summary>
        /// Gets/sets the vertical alignment of the cell contents.
        /// </summary>
        CellFormat.VerticalAlignments VerticalAlignment { get; set; }

        /// <summary>
        /// Orientation of the cell - allows vertical text.  No clean way to handle values of -1 for Vertically up.
        /// </summary>
        int Orientation { get; set; }

        /// <summary>
        /// Gets/sets the protection status of the cell
        /// </summary>
        CellFormat.DoFormatting Protected { get; set; }

        /// <summary>
        /// Define Patterns for the cell.
        /// </summary>
        Color PatternColor { get; set; }

        /// <summary>
        /// This pattern colour is defined as a character colour, it matches structures in the XML and Excel.
        /// </summary>
        Patterns Pattern { get; set; }

        /// <summary>
        /// True when this format merges through CustomMerge instead of copying property by
        /// property.
        /// </summary>
        bool UseCustomMerging { get; }

        /// <summary>
        /// Merges another format into this one. IgnoreBorders leaves this format's borders as they
        /// are.
        /// </summary>
        void CustomMerge(ICellFormat format, bool IgnoreBorders = false);
    }
}
