/*
 * Small conversions between SpreadsheetGear and .NET types: flattening a 2-D array, copying
 * colours channel by channel, and choosing a file extension for a workbook format.
 */
using System.Collections.Generic;
using System.Drawing;
using SpreadsheetGear;
using Color = System.Drawing.Color;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    public static class SpreadsheetGearExtensions
    {
        /// <summary>
        /// The cells of a range's values, row by row.
        /// </summary>
        public static IEnumerable<T> Flatten<T>(this T[,] values)
        {
            // A foreach over a rectangular array moves the last index fastest, so a [2,2] array
            // yields [0,0], [0,1], [1,0], [1,1].
            foreach (T value in values)
                yield return value;
        }

        public static Color ToNetColor(this SpreadsheetGear.Color colour)
        {
            return Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
        }
        public static SpreadsheetGear.Color ToSsgColor(this Color colour)
        {
            return SpreadsheetGear.Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
        }

        public static Color ToNetColor(this IFormatColor colour) => colour.Color.ToNetColor();

        public static string GetFileExtension(this FileFormat fmt)
        {
            // Excel8 maps to .xls and the macro-enabled Open XML format maps to .xlsm; every other
            // format, listed or not, gets .xlsx.
            switch (fmt)
            {
                case FileFormat.Excel8: return ".xls";
                case FileFormat.OpenXMLWorkbookMacroEnabled: return ".xlsm";
                case FileFormat.OpenXMLWorkbook:
                default: return ".xlsx";
            }
        }
    }
}
