/*
 * Edits a QueryGenerator, which is kept as the base class's EditingObject and exposed through
 * pass-through properties that raise change notifications. Assigning a generator builds a
 * ReportOptionsViewModel for its report, and a HierarchyPickerViewModel filled from the report
 * connection's hierarchies and limited to choosing whole hierarchies. The picker writes its choice
 * straight back into the generator. AcceptEdit and CancelEdit forward to the report options.
 * AcceptEdit also falls back to a plain query part when the hierarchy part has no hierarchy, and
 * CancelEdit rebuilds the generator's query.
 */
using TalmeVio.Data;
using System;
using System.Linq;
using System.Data;
using System.Net.Http;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels;
using System.Xml.Schema;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Drawing.Design;

namespace TalmeVio.ViewModel.ViewModels
{
    public class QueryGeneratorViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Fixed help page address for this editor.
        /// </summary>
        public override string HelpUrl { get { return "https://help.example/query-generators-daddfc7e-9668-47fd-9253-2d4e53bc215b"; } }

        public QueryGeneratorViewModel(ApplicationContext ctx, TalmeVio.Model.QueryGenerator gen): base(ctx)
        {
            // Goes through the property setter so the report options and hierarchy picker are
            // built for this generator.
            QueryGenerator = gen;
        }

        public TalmeVio.Model.QueryGenerator? QueryGenerator
        {
            get
            {
                // Returns null if EditingObject holds something other than a QueryGenerator.
                return EditingObject as TalmeVio.Model.QueryGenerator;
            }

            set
            {
                if (EditingObject != value)
                {
                    EditingObject = value;
                    ReportOptions = new ReportOptionsViewModel(Context, QueryGenerator!.Report);

                    // Picker entries are the HIERARCHY_UNIQUE_NAME values of every hierarchy on
                    // the report's connection.
                    string[] hierarchyNames = DataEngine.GetHierarchies(QueryGenerator!.Report.Connection).Select(h => h["HIERARCHY_UNIQUE_NAME"]).ToArray();
                    HierarchyPicker = new HierarchyPickerViewModel(Context, QueryGenerator.Report.Connection, hierarchyNames, new string[] { }, null);
                    // The current hierarchy is preselected before the change handler is attached,
                    // so this assignment is not copied back into the model.
                    HierarchyPicker.SelectedHierarchy = QueryGenerator!.QueryHierarchy;

                    // Members, levels, named sets and slicers are hidden, so only hierarchies can
                    // be picked.
                    HierarchyPicker.Options.HierarchiesShowMembers = false;
                    HierarchyPicker.Options.HierarchiesShowLevels = false;
                    HierarchyPicker.Options.HierarchiesShowNamedSets = false;
                    HierarchyPicker.Options.HierarchiesShowSlicers = false;

                    HierarchyPicker.SelectedHierarchyChanged += HierarchyPicker_SelectedHierarchyChanged;
                    OnPropertyChanged("QueryGenerator");
                }
            }
        }

        public ReportOptionsViewModel ReportOptions { get; private set; }

        public HierarchyPickerViewModel HierarchyPicker { get; private set; }

        public string Caption
        {
            get
            {
                return QueryGenerator!.Caption;
            }
            set
            {
                if (Caption != value)
                {
                    QueryGenerator!.Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        public TalmeVio.Model.QueryGenerator.QueryParts QueryPart
        {
            get
            {
                return QueryGenerator!.QueryPart;
            }
            set
            {
                if (QueryPart != value)
                {
                    QueryGenerator!.QueryPart = value;
                    OnPropertyChanged("QueryPart");
                    // The two flags derive from QueryPart, so bound controls that show axis or
                    // hierarchy options are refreshed with it.
                    OnPropertyChanged("IsQueryPartAxis");
                    OnPropertyChanged("IsQueryPartHierarchy");
                }
            }
        }

        public bool IsQueryPartAxis => QueryPart == TalmeVio.Model.QueryGenerator.QueryParts.Axis;
        public bool IsQueryPartHierarchy => QueryPart == TalmeVio.Model.QueryGenerator.QueryParts.Hierarchy;

        public TalmeVio.Data.ReportDefinition.Axes QueryAxis
        {
            get
            {
                return QueryGenerator!.QueryAxis;
            }
            set
            {
                if (QueryAxis != value)
                {
                    QueryGenerator!.QueryAxis = value;
                    OnPropertyChanged("QueryAxis");
                }
            }
        }

        public string QueryHierarchy
        {
            get
            {
                return QueryGenerator!.QueryHierarchy;
            }
            set
            {
                if (QueryHierarchy != value)
                {
                    QueryGenerator!.QueryHierarchy = value;
                    OnPropertyChanged("QueryHierarchy");
                }
            }
        }

        public bool RefreshOnLoad
        {
            get
            {
                return QueryGenerator!.RefreshOnLoad;
            }
            set
            {
                if (RefreshOnLoad != value)
                {
                    QueryGenerator!.RefreshOnLoad = value;
                    OnPropertyChanged("RefreshOnLoad");
                }
            }
        }

        public bool RefreshOnDrivingCellChange
        {
            get
            {
                return QueryGenerator!.RefreshOnDrivingCellChange;
            }
            set
            {
                if (RefreshOnDrivingCellChange != value)
                {
                    QueryGenerator!.RefreshOnDrivingCellChange = value;
                    OnPropertyChanged("RefreshOnDrivingCellChange");
                }
            }
        }

        public bool RefreshOnReportLinkChange
        {
            get
            {
                return QueryGenerator!.RefreshOnReportLinkChange;
            }
            set
            {
                if (RefreshOnReportLinkChange != value)
                {
                    QueryGenerator!.RefreshOnReportLinkChange = value;
                    OnPropertyChanged("RefreshOnReportLinkChange");
                }
            }
        }

        private void HierarchyPicker_SelectedHierarchyChanged(object? sender, EventArgs e)
        {
            // Writes to the model directly rather than through the QueryHierarchy property, so no
            // QueryHierarchy change notification is raised.
            QueryGenerator!.QueryHierarchy = HierarchyPicker.SelectedHierarchy;
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            ReportOptions.AcceptEdit();

            // A hierarchy query part with no hierarchy chosen is stored as a query part instead.
            // Going through the property also raises the related flags.
            if (QueryPart == TalmeVio.Model.QueryGenerator.QueryParts.Hierarchy && QueryHierarchy.IsNullOrEmpty())
            {
                QueryPart = TalmeVio.Model.QueryGenerator.QueryParts.Query;
            }
        }

        public override void CancelEdit()
        {
            base.CancelEdit();
            ReportOptions.CancelEdit();
            // After the base and the report options cancel, the generator's query is rebuilt with
            // DataEngine.
            DataEngine.RebuildQuery(QueryGenerator!.Query);
        }
    }
}
