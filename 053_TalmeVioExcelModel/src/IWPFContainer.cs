using System;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Abstracts a container for a WPF control on a spreadsheet.
    /// </summary>
    public interface IWPFContainer
    {
        /// <summary>
        /// Unique Guid not implying any meaning to the value
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Control currently inside the container
        /// </summary>
        object ContainedControl { get; }

        /// <summary>
        /// Delete the Shape in the spreadsheet that this container represents.
        /// </summary>
        void DeleteShape();

        /// <summary>
        /// Gets or sets the value that indicates whether the shape is visible.
        /// </summary>        
        bool ShapeVisible { get; set; }
    }
}
