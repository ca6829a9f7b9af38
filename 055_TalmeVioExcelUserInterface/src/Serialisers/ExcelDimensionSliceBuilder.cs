/*
 * Loads the children of an OLAP tree node on demand. When the slicer allows a query, a
 * DimensionSliceBuilder fetches the node's child members, using the unique names of the node's
 * ancestors, and each result becomes a MemberNode.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	public class ExcelDimensionSliceBuilder
	{
		private WorkbookSet _wbs;
		private Workbook _wb;
		private DimensionSlicer _slicer;

		public ExcelDimensionSliceBuilder(WorkbookSet wbs, Workbook wb, DimensionSlicer slicer)
		{
			_wbs = wbs;
			_wb = wb;
			_slicer = slicer;
		}

		public void BeforeNodeChildrenLoaded(OlapTreeView.NodeChildrenEventArgs e)
		{
			if (_slicer.ShouldRunQueryForChildren)
			{
				bool couldHaveChildren;
				var de = _wbs.DataEngine;
				var builder = new DimensionSliceBuilder(_slicer, de, _wb);
				string[] ancestors = e.Node.GetAncestors(true, true).Select(x => x.UniqueName).ToArray();
				var childrenInfo = builder.GetChildren(e.Node.UniqueName, ancestors, out couldHaveChildren);

				// The one couldHaveChildren flag from the single GetChildren call is applied to
				// every child node. When the slicer disallows the query, e.Children is left as it
				// was.
				e.Children = childrenInfo.Select(mi => (OlapNode)new MemberNode(de, _slicer.Report.Connection, new MemberMetadata(mi, couldHaveChildren), e.Node.Options, null)).ToArray();
			}
		}
	}
}
