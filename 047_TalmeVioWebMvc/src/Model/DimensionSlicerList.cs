using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// <see cref="DimensionSlicerList"/> with render settings for web output.
    /// </summary>
    public class DimensionSlicerList : TalmeVio.Model.DimensionSlicerList, IFloatingWebObject
	{
        /// <summary>
        /// DimensionSlicerList has a z-index when used on top of a worksheet.
        /// </summary>
        public int ZIndex { get; set; }

        /// <inheritdoc/>
        public RectangleF BoundingRectangle { get; set; }

		/// <summary>
		/// DimensionSlicer collection for the web.
		/// </summary>
		protected override TalmeVio.Model.WorkbookDimensionSlicerCollection CreateSlicers()
		{
			// Slicers in this list are created through the web collection type.
			return new WorkbookDimensionSlicerCollection();
		}
	}
}
