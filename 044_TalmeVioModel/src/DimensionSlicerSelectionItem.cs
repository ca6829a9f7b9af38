using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    /// <summary>
    /// Implements a selection of members using a slicer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This can hold a single selection item.  See also derived class <see cref="CustomSlicerSelectionItem"/>
    /// which can store multiple selection items.
    /// </para>
    /// </remarks>
    public class DimensionSlicerSelectionItem : GuidObjectSelectionItem<DimensionSlicer>
    {
        /// <summary>
        /// Construct a new SlicerCustomSelectItem for the specified workbook.
        /// </summary>
        /// <param name="book">Workbook in which the selection item is being defined.</param>
        public DimensionSlicerSelectionItem(Workbook book) : this(book, null) { }

        /// <summary>
        /// Construct a new SlicerCustomSelectItem for the specified workbook and with a specified slicer.
        /// </summary>
        /// <param name="book">Workbook in which the selection item is being defined.</param>
        /// <param name="slicer">The slicer to use.</param>
        public DimensionSlicerSelectionItem(Workbook book, DimensionSlicer slicer) : base(book, slicer) { }

        /// <summary>
        /// Get or set the associated slicer.
        /// </summary>
        public DimensionSlicer Slicer
        {
            // The slicer is looked up by guid on each access, never cached. A deleted slicer
            // therefore gives null while the guid is kept.
            get { return Workbook.FindDimensionSlicer(this._guid); }
            set { SetObject(value); }
        }

        protected override DimensionSlicer GetObject()
        {
            return Slicer;
        }

        public override IList<string> GetMembers()
        {
            var sl = Slicer;
            if (sl != null)
                return sl.GetMembers(Axes.Rows, 0).ToList();
            // With no slicer, an empty list is returned instead of null.
            return new List<string>();
        }

        /// <summary>
        /// Returns the caption of the slicer
        /// </summary>
        /// <returns></returns>
        public override string GetCaption()
        {
            var sl = Slicer;
            if (sl != null)
                return sl.Caption;
            // This placeholder caption is shown when the slicer cannot be found.
            return "#SLICER!";
        }

        /// <summary>
        /// Clone the DimensionSlicerSelectionItem object.
        /// </summary>
        /// <returns>A clone.</returns>
        public override TalmeVio.Data.ReportDefinition.CustomSelectionItem Clone()
        {
            // The clone resolves the slicer now. If it is missing, the clone is built with null.
            return new DimensionSlicerSelectionItem(Workbook, Slicer);
        }
        protected override string ItemType => "dimensionslicerselectionitem";

        protected override string GuidType => "slicer";

        /// <summary>
        /// Null when the slicer cannot be found.
        /// </summary>
        public override Report Report => Slicer?.Report;
    }
}
