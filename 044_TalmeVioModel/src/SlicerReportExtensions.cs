using System;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using ReportDefinitionAxes = TalmeVio.Data.ReportDefinition.Axes;
using static TalmeVio.Data.ReportDefinition.ReportObjectIterator;

namespace TalmeVio.Model
{
	/// <summary>
	/// Extension methods for <see cref="Report"/>.
	/// </summary>
    public static class SlicerReportExtensions
    {
		#region Nested type: SlicerObjectUpdateIterator

		/// <summary>
		/// Repoints every selection item that refers to the source slicer so that it refers to the
		/// destination slicer instead.
		/// </summary>
		private class SlicerObjectUpdateIterator : ReportObjectIterator
        {
            private readonly DimensionSlicer _oSource;
            private readonly DimensionSlicer _oDest;

            public SlicerObjectUpdateIterator(Report rep, DimensionSlicer oSource, DimensionSlicer oDest) : base(rep)
            {
                _oSource = oSource;
                _oDest = oDest;

                // Excluded tuples are rewritten once, here in the constructor, because they do not
                // depend on which dimensions the iteration visits. A null or empty list is
                // skipped.
                if (rep.ExcludedTuples == null || rep.ExcludedTuples.Count <= 0) return;
                foreach (var tup in rep.ExcludedTuples)
                    foreach (var selctitm in tup.Selections)
                        if (selctitm is DimensionSlicerSelectionItem dimseliitm && dimseliitm.Guid == _oSource.Guid)
                            dimseliitm.Slicer = _oDest;
            }

            protected override void OnDimension(Dimension dim)
            {
                // Only custom member selections can hold a slicer selection item. The match is
                // made on the item's stored guid, so it works even when the slicer no longer
                // resolves.
                foreach (var mSet in dim.MemberSets)
                    foreach (var mSel in mSet.MemberSelections)
                        if (mSel.IsCustom && mSel.Item is DimensionSlicerSelectionItem dimseliitm && dimseliitm.Guid == _oSource.Guid)
                            dimseliitm.Slicer = _oDest;
            }
        }

		#endregion

		/// <summary>
		/// Replaces all slicers in a report that match _source_ with _dest_, fixing any dependencies.
		/// </summary>
		/// <param name="report">This report.</param>
		/// <param name="oSourceSlicer">The slicer to replace.</param>
		/// <param name="oDestSlicer">The replacement.</param>
		/// <param name="IncludeUnused">If true, also fix unused report items.</param>
		/// <remarks>
		/// Does not check if a slicer of the same name already exists, it will just do its best to fix the situation.
		/// </remarks>
		public static void UpdateSlicer(this Report report, DimensionSlicer oSourceSlicer, DimensionSlicer oDestSlicer, bool IncludeUnused)
		{
			// The iteration visits dimensions and dimension slicers. IncludeUnused decides whether
			// unused report items are also visited.
			new SlicerObjectUpdateIterator(report, oSourceSlicer, oDestSlicer).FindObjects(ObjectTypes.Dimension | ObjectTypes.Variables, IncludeUnused);
		}
	}
}
