/*
 * Hosts a HierarchyEditorViewModel in a window for choosing members of a hierarchy, either for a
 * report or connection passed to SetContext, or for a workbook slicer through
 * ISlicerMemberSelector. The slicer path turns each selected slicer name into a named set or
 * member, loads them into a dimension and hands that to the view model. It then limits the tree to
 * the slicer's members and switches the UI to simple member picking. On the way out, selections
 * become strings again: named sets are rebuilt as colon-set expressions by the data engine, other
 * items give their unique names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for HierarchyEditor.xaml
    /// </summary>
    public partial class HierarchyEditor : Window, IHierarchyEditor, ISlicerMemberSelector
    {
        public HierarchyEditor()
        {
            InitializeComponent();

	        WindowBase.InitialiseWindow(this, new HierarchyEditorViewModel());

            // The hierarchy control binds to the child HierarchyViewModel rather than the editor's
            // own view model. HierarchyView is read through DataContext, so the control gets a
            // null context if none is set at this point.
            HierarchyControl.DataContext = HierarchyView;
        }

        /// <summary>
        /// Hard cast: throws if DataContext holds another type, but yields null when DataContext is
        /// null.
        /// </summary>
        private HierarchyEditorViewModel ViewModel => (HierarchyEditorViewModel)DataContext;

        public void SetContext(ILinkedReport report, Data.ReportDefinition.Dimension hierarchy, Action applyAction = null)
        {
            ViewModel.SetContext(report, hierarchy, applyAction);
        }

        public void SetContext(Connection connection, Data.ReportDefinition.Dimension hierarchy, Action applyAction = null)
        {
            ViewModel.SetContext(connection, hierarchy, applyAction);
        }

        /// <summary>
        /// Modify UI for simple member selections only.
        /// </summary>
        public void SetupSimpleUi()
        {
            HierarchyView.AllowKpiCharts = true;
            HierarchyView.AllowMicrochartSelection = false;
            HierarchyView.GroupPropertiesByName = false;
            HierarchyView.CanUserPickRange = false;
            HierarchyView.CanUserPickSlicer = false;
            HierarchyView.MemberSelectionsOnly = true;
            HierarchyView.ToolbarShowsSearchOnly = true;
            HierarchyView.ShowAdvancedTab = false;
            HierarchyView.ShowMemberPropertiesTab = false;
            HierarchyView.ShowMeasureNumberFormatting = false;
            // Multiple members stay allowed here; the slicer path restricts to single members
            // separately through ForceSingleMembersOnly.
            HierarchyView.SingleMembersOnly = false;
        }

        public HierarchyViewModel HierarchyView => ViewModel?.HierarchyView;

        /// <summary>
        /// Gets the selected member selections.
        /// </summary>
        /// <value>The member selections.</value>
        public IList<MemberSelection> MemberSelections => HierarchyView.MemberSelections.SelectedMembers.MemberSelections;

        // Implement the methods of `ISlicerMemberSelector` interface.
        #region ISlicerMemberSelector members

        void ISlicerMemberSelector.SetContext(DimensionSlicer slicer, IEnumerable<TalmeVio.View.OlapNode> slicerMembers)
        {
            // Only the first dimension on the report's Filters axis is edited. When that axis has
            // none, the method does nothing.
            var hier = slicer.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Filters].Dimensions.FirstOrDefault();
            if (hier != null)
            {
                // The application context comes from the service provider because this interface
                // method receives none.
                var ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
                var dim = ctx.DataEngine.InitDimension(slicer.Report.Connection, hier.UniqueName);

                foreach (var selName in slicer.MembersSelected)
                {
	                SelectionItem hierSel;
	                string setName;

					// A name the engine recognises as an MDX colon set becomes a NamedSet whose
					// unique name is the set name in brackets, e.g. setName Top10 gives [Top10].
					// Anything else is resolved as a member of the connection.
					if (ctx.DataEngine.IsMdxColonSet(slicer.Report.Connection, selName, out _,out setName))
	                {
		                hierSel = new NamedSet
		                {
			                Caption = setName,
			                UniqueName = $"[{setName}]"
		                };
	                }
	                else
					{
						hierSel = ctx.DataEngine.InitMember(slicer.Report.Connection, selName);
					}
                    

                    dim.MemberSelections.Add(new MemberSelection(hierSel, MemberSelectionType.Member, 0));
                }

                // The dimension, already holding the slicer's current selections, becomes the
                // editing context before the tree is wired up below.
                ViewModel.SetContext(slicer.Report.Connection, dim, null);

                if (slicer.ShouldRunQueryForChildren)
                {
                    // Child nodes are loaded through a slice builder tied to this slicer; a new
                    // builder is created for each event.
                    HierarchyView.MemberSelections.TreeView.BeforeNodeChildrenLoaded += (s, e) =>
                    {
                        var helper = new Serialisers.ExcelDimensionSliceBuilder(ctx.DataEngine, ctx.Settings, ctx.Workbook, slicer);
                        // Allow member children to be queried.
                        helper.BeforeNodeChildrenLoaded(e);
                    };
                }

                HierarchyView.SetLimitedMembersForSlicer(slicer, slicerMembers);
                // A single-select slicer forces single members: MultiSelect false gives
                // ForceSingleMembersOnly true.
                HierarchyView.ForceSingleMembersOnly = !slicer.MultiSelect;

                SetupSimpleUi();
            }
        }

        /// <summary>
        /// Mapped lazily, so each enumeration runs the selection mapping again and calls the data
        /// engine for every named set.
        /// </summary>
        IEnumerable<string> ISlicerMemberSelector.SelectedMembers =>
	        MemberSelections.Select(selection =>
	        {
		        if (selection.Item is NamedSet {Caption: var namedSetCaption})
		        {
					return ServiceProvider.Current.GetInstance<ApplicationContext>().DataEngine
			            .CreateMdxColonSet(HierarchyView.Report.Connection, $"[{namedSetCaption}]", namedSetCaption);
		        }

		        return selection.Item.UniqueName;
	        });

		#endregion
	}
}
