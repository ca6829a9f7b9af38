/*
 * Loads the children of a dimension tree node on demand. When the slicer says a query is needed,
 * it asks a DimensionSliceBuilder for the node's child members, passing the node's unique name and
 * its ancestors' unique names. It wraps each result in a MemberNode on the event args. Otherwise
 * e.Children is left as it was.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Serialisers
{
    public class ExcelDimensionSliceBuilder
    {
        private DataEngine _de;
        private IUserSettings _settings;
        private Workbook _wb;
        private DimensionSlicer _slicer;

        public ExcelDimensionSliceBuilder(DataEngine de, IUserSettings settings, Workbook wb, DimensionSlicer slicer)
        {
            _de = de;
            _settings = settings;
            _wb = wb;
            _slicer = slicer;
        }

        public void BeforeNodeChildrenLoaded(NodeChildrenEventArgs e)
        {
            if (_slicer.ShouldRunQueryForChildren)
            {
                var builder = new DimensionSliceBuilder(_slicer, _de, _wb);
                var ancestors = e.Node.GetAncestors(true, true).Select(x => x.UniqueName).ToArray();
                var children = builder.GetChildren(e.Node.UniqueName, ancestors, out var hasChildren);

                // The single hasChildren flag from GetChildren goes into every child's metadata,
                // and each child reuses the parent node's options.
                e.Children = children.Select(mi => new MemberNode(_de, _slicer.Report.Connection, new MemberMetadata(mi, hasChildren), e.Node.Options, null)).ToArray();
            }
        }
    }
}
