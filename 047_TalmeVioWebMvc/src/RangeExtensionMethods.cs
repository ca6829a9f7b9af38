using System;
using TalmeVio.Model;
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc
{
    public static class RangeExtensionMethods
    {
        public static IRange Offset(this IRange source, int offsetBy, Directions direction)
        {
            switch (direction)
            {
                case Directions.Vertical:
                    // Vertical shifts the second Offset argument, horizontal the first; the
                    // row/column order of this mapping must match TryOffset below.
                    return source.Offset(0, offsetBy);
                case Directions.Horizontal:
                    return source.Offset(offsetBy, 0);
                default:
                    // Any value other than the two directions is rejected rather than treated as
                    // no offset.
                    throw new System.ComponentModel.InvalidEnumArgumentException("direction", (int)direction, direction.GetType());
            }
        }

        /// <summary>
        /// Returns false with output null instead of throwing when the shifted top-left cell falls
        /// outside the sheet; only the top-left cell is checked, so a multi-cell range may still
        /// extend past the last row or column.
        /// </summary>
        public static Boolean TryOffset(this IRange source, int rowOffset, int columnOffset, out IRange output)
        {
            output = null;

            // Not allowed to have row of -ve no or col of -ve number
            if (source.Row + rowOffset < 0)
            {
                return false;
            }

            // Not allowed to have row of -ve no or col of -ve number
            if (source.Column + columnOffset < 0)
            {
                return false;
            }

            // Not allowed to have row greater than that in worksheet's rowcount, col greater than that in worksheet's colcount
            if (source.Row + rowOffset >= source.Worksheet.Cells.RowCount)
            {
                return false;
            }

            // Not allowed to have row greater than that in worksheet's rowcount, col greater than that in worksheet's colcount
            if (source.Column + columnOffset >= source.Worksheet.Cells.ColumnCount)
            {
                return false;
            }

            output = source.Offset(rowOffset, columnOffset);
            return true;

        }

        public static Boolean TryOffset(this IRange source, int offsetBy, Directions direction, out IRange output)
        {
            switch (direction)
            {
                case Directions.Vertical:
                    // Delegates to the bounds-checked overload so both entry points apply the same
                    // limits.
                    return source.TryOffset(0, offsetBy, out output);
                case Directions.Horizontal:
                    return source.TryOffset(offsetBy, 0, out output);
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("direction", (int)direction, direction.GetType());
            }
        }

    }
}
