using System.Linq;

namespace TalmeVio.Model
{
    /// <summary>
    /// Constants used when working out cell widths from character counts.
    /// </summary>
    public static class ExcelConstants
    {
        /// <summary>
        /// This is the padding for all normal cells in excel. In complicated cases it is another value.
        /// </summary>
        public const int ExcelDefaultPadding = 2;

        /// <summary>
        /// This is the value that is added/subtracted from the default char count when we use the indent setting of the cell.
        /// </summary>
        /// <remarks>For some reason, when we set indent, Excel gives us this additional amount to start with. It is a constant + X digits where X is the point size to the nearest 0.5pt.</remarks>
        public const int ExcelIndentPadding = 12;
    }
}
