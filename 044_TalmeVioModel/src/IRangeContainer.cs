using System;

namespace TalmeVio.Model
{
    /// <summary>	Interface for container Range objects. </summary>
    public interface IRangeContainer
    {
        /// <summary>
        /// RangeIsOK should be checked before the convenience accessors are used.
        /// </summary>
        Range Range { get; set; }

        bool RangeIsOK { get; }

        // Convenience accessors
        String Address { get; }

        /// <summary>
        /// The name of the sheet that holds Range.
        /// </summary>
        String WorksheetName { get; }

        String RangeName { get; }

        /// <summary>
        /// Whether RangeName is scoped to the workbook or the worksheet. A name is looked up by its
        /// scope as well as its text.
        /// </summary>
        Name.Scopes RangeNameScope { get; }
    }
}
