using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.Treemaps;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Web-side treemap that adds stacking order and a bounding rectangle to the base model so it
    /// can float on a sheet.
    /// </summary>
    public class Treemap : TalmeVio.Model.Treemap, IFloatingWebObject
    {
        public int ZIndex { get; set; }

        public RectangleF BoundingRectangle { get; set; }

        /// <summary>
        /// List of treemap rectangles
        /// </summary>
        public List<TreemapValue> Rectangles { get; internal set; }

        /// <summary>
        /// List of numeric properties
        /// </summary>
        public List<RowsetColumn> NumericColumns { get; internal set; }

        /// <summary>
        /// Min and Max of the plot
        /// </summary>
        public List<MinMax> MinMaxs { get; internal set; }

        /// <summary>
        /// The scale boxes, like the lists above, can only be set inside this assembly.
        /// </summary>
        public ScaleBox SmallScale { get; internal set; }

        public ScaleBox LargeScale { get; internal set; }
    }
}
