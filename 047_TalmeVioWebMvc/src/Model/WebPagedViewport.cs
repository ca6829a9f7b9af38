using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using System.Xml;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Paged viewport that can float on the sheet and creates web viewports for its pages.
    /// </summary>
    public class WebPagedViewport : PagedViewport, IFloatingWebObject
    {
        #region Floating object properties

        /// <summary>
        /// Stacking order of object.
        /// Higher numbers mean it is place further to the front of the Z order
        /// </summary>
        public int ZIndex { get; set; }

        /// <summary>
        /// Determines the current position, and size of this floating object.
        /// </summary>
        public RectangleF BoundingRectangle { get; set; }

        /// <summary>
        /// Overridden so that the viewports of each page are web viewports rather than the base
        /// type.
        /// </summary>
        protected override ViewportCollection NewViewportCollection()
        {
            return new WebViewportCollection();
        }

        #endregion
    }

    /// <summary>
    /// Creates web paged viewports when a collection is read from XML; the reader is not looked at.
    /// </summary>
    public class WebPagedViewportCollection : PagedViewportCollection
    {
        protected override PagedViewport New(XmlReader reader)
        {
            return new WebPagedViewport();
        }
    }
}
