using System.Drawing;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Repeater that can float on the sheet with a stacking order and bounding rectangle.
    /// </summary>
    public class WebRepeater : Repeater, IFloatingWebObject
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

        #endregion
    }

    /// <summary>
    /// Creates web repeaters when a collection is read from XML; the reader is not looked at.
    /// </summary>
    public class WebRepeaterCollection : RepeaterCollection
    {
        protected override Repeater New(XmlReader reader)
        {
            return new WebRepeater();
        }
    }
}
