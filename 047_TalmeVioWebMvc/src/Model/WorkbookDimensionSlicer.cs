/*
 * Makes the base slicer classes create this namespace's slicer types, and reports the collection's
 * size minus a fixed 24-unit task-pane title height.
 */
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    public class WorkbookDimensionSlicer : TalmeVio.Model.WorkbookDimensionSlicer
    {
        public override TalmeVio.Model.DimensionSlicer NewSlicer()
        {
            return new DimensionSlicer();
        }

    }

    public class WorkbookDimensionSlicerCollection : TalmeVio.Model.WorkbookDimensionSlicerCollection
    {
        private const int ExcelTaskPaneTitleHeight = 24;

        /// <summary>
        /// Ignores the reader and returns a new instance for the base collection to fill.
        /// </summary>
        protected override TalmeVio.Model.WorkbookDimensionSlicer New(XmlReader reader)
        {
            return new WorkbookDimensionSlicer();
        }

        public System.Drawing.Size SizeWithoutAdornments
        {
            get
            {
                // An empty size, or one shorter than the title, comes back unchanged. Otherwise
                // 200×300 becomes 200×276.
                if (Size == System.Drawing.Size.Empty || Size.Height < ExcelTaskPaneTitleHeight)
                {
                    return Size;
                }
                else
                {
                    return new System.Drawing.Size(Size.Width, Size.Height - ExcelTaskPaneTitleHeight);
                }
            }
        }
    }
}
