/*
 * Drives an OLAP cube tree view. The builder is created with the configured language and starts
 * with no connection. SetOlapContext copies the current settings into the builder's options,
 * announces them, binds the builder to a connection and rebuilds the view.
 */
using TalmeVio.Data;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class CubeTreeViewModel : OlapTreeViewModel<CubeTree>
    {
        public CubeTreeViewModel()
        {
            TreeBuilder = new CubeTree(Context.Settings.LanguageID);

            Clear();
        }

        public override void Clear()
        {
            SetOlapContext(null, true);
        }

        public void SetOlapContext(Data.Connection connection, bool hierShowNamedSets = true)
        {
            TreeBuilder.Options.MaxChildNodes = Settings.MaxLevelMembers;
            // Measures and dimensions are sorted by separate settings, each either alphabetically
            // or in cube order.
            TreeBuilder.Options.MeasureSortOrder = Settings.SortMeasuresAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            TreeBuilder.Options.SortOrder = Settings.SortDimensionsAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            TreeBuilder.Options.MeasuresShowAggregateColumns = Settings.MeasuresShowAggregateColumns;
            TreeBuilder.Options.DimensionDisplayStyle = Settings.ShowDimensionsInFolders ? DimensionDisplayStyle.FolderDimensionHierarchy : DimensionDisplayStyle.DimensionFolderHierarchy;
            // Whether named sets appear under hierarchies comes from the caller rather than
            // Settings; Clear passes true.
            TreeBuilder.Options.HierarchiesShowNamedSets = hierShowNamedSets;

            OnOptionsUpdated(TreeBuilder.Options);
            
            // The options are filled in before this call so that the context and the rebuild below
            // use the current settings.
            TreeBuilder.SetOlapContext(DataEngine, connection);
            
            UpdateTreeView();
        }
    }
}
