/*
 * A report-editing form base that ties one Report to a filter tree, an unused-hierarchies tree, a
 * member-configuration control and a toolbar, and lets derived forms add axis controls at runtime.
 * The constructors store the workbook set and workbook, then InitReport snapshots the report XML
 * and ReportUpdated binds the report to every control. Drags between trees and refresh requests
 * from added axis controls change the report, then RefreshAxis redraws every control showing an
 * affected axis. Cancel, or a close reported as UserClosing, writes the snapshot back; derived
 * forms join in through the virtual On… hooks, which are empty here.
 */
namespace TalmeVio.Excel.UserInterface.Forms
{
    using System;
    using System.Windows.Forms;
    using TalmeVio.Excel.Controller;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface.Controls;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Xml.Serialization;
    using System.Collections.Generic;
    using System.Linq;
    using TalmeVio.Data;
    using TalmeVio.View;

    public partial class BaseFormForReport : BaseForm
    {
        /// <summary>
        /// Report XML captured by InitReport and written back by CancelChanges; while it is null,
        /// CancelChanges does nothing.
        /// </summary>
        string m_strSaveReportXml;

        /// <summary>
        /// Axis controls that turned up in panelAdditionalControls or its nested containers;
        /// ReportUpdated and RefreshAxis go through these lists.
        /// </summary>
        List<SingleDimensionAxis> m_oAllAxisControls;
        List<AxisListView> m_oAllAxisListViewControls; 

        #region Properties...

        /// <summary>
        /// Workbookset for this report
        /// </summary>
        public WorkbookSet WorkbookSet { get; private set; }

        /// <summary>
        /// Workbook in this workbooset for the report
        /// </summary>
        public Workbook Workbook { get; private set; }

        /// <summary>
        /// The report being managed in this form
        /// </summary>
        public Report Report { get; private set; }

        #endregion


        #region Constructors...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BaseFormForReport()
        {
            InitializeComponent();

            // The lists exist before derived forms add controls to panelAdditionalControls, whose
            // ControlAdded handler appends to them.
            m_oAllAxisControls = new List<SingleDimensionAxis>();
            m_oAllAxisListViewControls = new List<AxisListView>();

            UpdateForm(this);
        }


        /// <summary>
        /// Shared constructor storing the workbookset and workbook
        /// </summary>
        private BaseFormForReport(WorkbookSet oWorkbookset, Workbook oWorkbook)
        {
            InitializeComponent();

            m_oAllAxisControls = new List<SingleDimensionAxis>();
            m_oAllAxisListViewControls = new List<AxisListView>();

            // Stored before the chained constructors call InitReport, because ReportUpdated reads
            // WorkbookSet.
            WorkbookSet = oWorkbookset;
            Workbook = oWorkbook;
            UpdateForm(this);
        }

        /// <summary>
        /// Constructor building a new report from a connection
        /// </summary>
        public BaseFormForReport(WorkbookSet oWorkbookset, Workbook oWorkbook, TalmeVio.Data.Connection oConn)
            : this(oWorkbookset, oWorkbook)
        {

            // With no connection, no report is built and Report stays null.
            if (oConn == null)
                return;

            Report oReport = oWorkbookset.DataEngine.BuildReport(oConn, false);

            // Every filter dimension is sent to Unused. The loop runs from the last index down, so
            // if Move takes the dimension out of this collection, the indices still to be visited
            // stay valid (with 3 filters: 2, 1, 0).
            DimensionCollection d = oReport.Axes[Axes.Filters].Dimensions;
            for (int i = d.Count - 1; i >= 0; i--)
                d[i].Move(Axes.Unused);

            // Report is set before the hook so overrides can read it. InitReport runs after the
            // hook, so any hook changes become part of the snapshot that Cancel restores.
            Report = oReport;
            OnAfterNewReport();
            InitReport(oReport);
        }

        /// <summary>
        /// Hook run after a report is built from a connection or the toolbar creates a new one.
        /// </summary>
        internal virtual void OnAfterNewReport()
        {
        }
            

        /// <summary>
        /// Constructor when we have a populated Report
        /// </summary>
        public BaseFormForReport(WorkbookSet oWorkbookset, Workbook oWorkbook, Report oReport)
            :this(oWorkbookset, oWorkbook)
        {
            InitReport(oReport);
        }

        /// <summary>
        /// The XML is snapshotted before any control is bound, so the snapshot is the report
        /// exactly as handed in.
        /// </summary>
        internal void InitReport(Report oReport)
        {

            m_strSaveReportXml = oReport.Xml;
            Report = oReport;


            ReportUpdated();
        }

        /// <summary>
        /// Binds the current Report to the two trees, each registered single-axis control and the
        /// toolbar, then calls the derived hook. It runs on init and whenever the toolbar reports a
        /// change.
        /// </summary>
        private void ReportUpdated()
        {
            axisFilters.SetOlapContext(WorkbookSet.DataEngine, Report.Connection, Report.Axes[Axes.Filters], WorkbookSet.UserSettings);
            axisUnused.SetOlapContext(WorkbookSet.DataEngine, Report.Connection, Report.Axes[Axes.Unused], WorkbookSet.UserSettings);

            foreach (SingleDimensionAxis oAxis in m_oAllAxisControls)
                oAxis.InitSingleDimensionAxis(WorkbookSet, Report);

            reportToolbar1.WorkbookSet = WorkbookSet;
            reportToolbar1.Report = Report;

            OnAfterReportUpdated();
        }

        public virtual void OnAfterReportUpdated()
        {

        }

        #endregion


        #region Report updates...

        /// <summary>
        /// Report updated by the treeview - update the report, and refresh the treeview
        /// </summary>
        private void axisTreeView_MoveHierarchiesRequired(object sender, TalmeVio.ViewModel.ReportDefinition.AxisViewModel.MoveObjectsEventArgs e)
        {
            // An empty move list returns before any axis is redrawn.
            if (e.HierarchyUniqueNames.Count == 0)
                return;
            // Holds the target axis plus one source axis per moved hierarchy. Duplicates are
            // removed later by Distinct.
            List<Axes> oAxesNeedRefreshing = new List<Axes>(e.HierarchyUniqueNames.Count + 1);
            oAxesNeedRefreshing.Add(e.TargetAxis);

            foreach (string s in e.HierarchyUniqueNames)
            {
                var oDim = Report.FindDimension(s);
                // The source axis is read before Move, while the dimension still belongs to it.
                oAxesNeedRefreshing.Add(oDim.Dimensions.Axis.ID);

                oDim.Move(e.TargetAxis, e.InsertBeforeUniqueName);

                // force only one per axis except filters or unused
                if (e.TargetAxis != Axes.Filters && e.TargetAxis != Axes.Unused)
                {
                    // On every axis except Filters and Unused, only the dimension just dropped
                    // stays; the others go to Unused. Example: Rows holds A, B is dropped there,
                    // so A moves to Unused. When two hierarchies are dropped together, the second
                    // pushes out the first.
                    var dims = Report.Axes[e.TargetAxis].Dimensions;
                    if(dims.Count > 1)
                    {
                        for(int i = dims.Count - 1;i >= 0;i--)
                        {
                            var dim = dims[i];
                            if(dim.UniqueName != oDim.UniqueName)
                            {
                                dim.Move(Axes.Unused);
                                oAxesNeedRefreshing.Add(Axes.Unused);
                            }
                        }
                    }
                }
            }
            // refresh all axes
            foreach (Axes a in oAxesNeedRefreshing.Distinct())
                RefreshAxis(a);
        }

        #endregion

        /// <summary>
        /// Allows a derived class the opportunity to stop the selection of certain axis
        /// </summary>
        public virtual bool CanSelectAxis(SingleDimensionAxis oAxis)
        {
            // By default every axis control may drive the member configuration.
            return true;
        }

        /// <summary>
        /// Hook run after an axis is redrawn. axesSingle_AxisRefreshRequired also calls it directly
        /// for the sender's axis.
        /// </summary>
        public virtual void OnRefreshAxis(Axes axis)
        {

        }

        #region Refresh UI...
        /// <summary>
        /// Refresh a particular axis
        /// </summary>
        internal void RefreshAxis(Axes axis)
        {
            // The filter and unused trees are redrawn here.
            switch (axis)
            {
                // Only Filters and Unused have trees here. Other axes are drawn solely by the
                // registered controls.
                case Axes.Filters:
                    axisFilters.UpdateTreeView();
                    break;
                case Axes.Unused:
                    axisUnused.UpdateTreeView();
                    break;
            }

            // Several controls can show the same axis, and all of them are updated.
            var axesUIs = m_oAllAxisControls.FindAll(oAxis => oAxis.Axes == axis);
            foreach (SingleDimensionAxis axisUI in axesUIs)
            {
                axisUI.UpdateAxis();
            }

            var axesListUIs = m_oAllAxisListViewControls.FindAll(oAxis => oAxis.Axes == axis);
            foreach (AxisListView axisListUI in axesListUIs)
            {
                axisListUI.UpdateAxis();
            }

            OnRefreshAxis(axis);
        }

        #endregion

        /// <summary>
        /// Note which hierarchy we selected and display its info
        /// </summary>
        private void axisTreeView_GotFocus(object sender, EventArgs e)
        {
            // The sender is cast to AxisTreeView; only axisFilters subscribes this handler.
            SelectHierarchyForNode(((AxisTreeView)sender).SelectedNode);
        }

        private void axisTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Nodes that are not OlapTreeNode become null and are ignored.
            SelectHierarchyForNode(e.Node as OlapTreeNode);
        }

        private void SelectHierarchyForNode(OlapTreeNode selectedNode)
        {
            if (selectedNode == null)
                return;
            string sHierarchyUniqueName = null;
            // Any hierarchy node is accepted. A measures node counts only when it is the report's
            // own measures hierarchy.
            if (selectedNode.Type == OlapObjectType.Hierarchy)
                sHierarchyUniqueName = selectedNode.UniqueName;
            else if (selectedNode.Type == OlapObjectType.MeasuresHierarchy && selectedNode.UniqueName == Report.MeasuresHierarchyUniqueName)
                sHierarchyUniqueName = selectedNode.UniqueName;
            if (sHierarchyUniqueName != null)
                SelectHierarchy(Report.FindDimension(sHierarchyUniqueName));
        }


        /// <summary>
        /// Given a hierarchy, show its details in the Member Configuration
        /// </summary>
        public void SelectHierarchy(Dimension hierarchy)
        {
            // Reference comparison. A new dimension gets a full InitDimension with the caption
            // shown in both the panel title and the label; the one already shown only has its
            // properties refreshed.
            if (hierarchy != oDimUI.Dimension)
            {
                roundedPanel5.Title = lblDimension.Text = hierarchy.Caption;
                oDimUI.InitDimension(WorkbookSet, Workbook, Report.Connection,
                                         hierarchy, Report, axisUnused.VisibleMeasureGroups);
            }
            else
            {
                oDimUI.UpdateProperties();
            }
        }

        #region Form events...


        /// <summary>Puts the report back as it was when it was handed to the form.</summary>
        private void CancelChanges()
        {
            // Nothing to restore before a report has been initialised.
            if (Report != null && m_strSaveReportXml != null)
            {
                // The saved XML is assigned inside the UnknownElementReader scope built from
                // Workbook.ReadCustomXml, which is disposed right after.
                using (new UnknownElementReader(Workbook.ReadCustomXml))
                {
                    Report.Xml = m_strSaveReportXml;
                }
            }
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            CancelChanges();
        }

        /// <summary>
        /// When we leave the tree view, force the selected item to be cleared.
        /// </summary>
        private void axisFilters_Leave(object sender, EventArgs e)
        {
            // Clearing on leave means a later focus or select event reselects a node, so the
            // hierarchy is shown again.
            axisFilters.ClearSelection();
        }

        private void axisUnused_Leave(object sender, EventArgs e)
        {
            axisUnused.ClearSelection();
        }

        /// <summary>
        /// One of the axes wants a refresh
        /// </summary>
        private void axesSingle_AxisRefreshRequired(object sender, AxisRefreshEventArgs e)
        {
            // Each requested axis is redrawn first. The sender's own axis hook then runs once
            // more, on top of the call inside RefreshAxis.
            foreach (Axes axisToRefresh in e.AxisNeedRefreshing)
                RefreshAxis(axisToRefresh);
            if (sender is SingleDimensionAxis)
                OnRefreshAxis(((SingleDimensionAxis)sender).Axes);
            else if (sender is AxisListView)
                OnRefreshAxis(((AxisListView)sender).Axes);
        }


        /// <summary>
        /// Handle a hierarchy being selected in an axis control
        /// </summary>
        void axesSingle_DimensionSelected(object sender, EventArgs e)
        {
            // Only SingleDimensionAxis senders are checked by CanSelectAxis; AxisListView senders
            // skip that check. An empty unique name selects nothing.
            if (sender is SingleDimensionAxis)
            {
                var oAxis = (SingleDimensionAxis)sender;
                if (!string.IsNullOrEmpty(oAxis.DimensionUniqueName) && CanSelectAxis(oAxis))
                    SelectHierarchy(Report.FindDimension(oAxis.DimensionUniqueName));
            }
            if (sender is AxisListView)
            {
                var oAxis = (AxisListView)sender;
                if (!string.IsNullOrEmpty(oAxis.DimensionUniqueName))
                    SelectHierarchy(Report.FindDimension(oAxis.DimensionUniqueName));
            }
        }

        /// <summary>
        /// Runs for every control added to panelAdditionalControls and, through re-subscription, to
        /// any non-axis container added under it.
        /// </summary>
        private void panelAdditionalControls_ControlAdded(object sender, ControlEventArgs e)
        {
            // When a new control is added then if it is an axis control then hook up the event handler
            var oSingleAxisUI = e.Control as SingleDimensionAxis;
            if (oSingleAxisUI != null)
            {
                // The control is initialised with the current report before its events are wired
                // and it is registered, then drawn once.
                oSingleAxisUI.InitSingleDimensionAxis(WorkbookSet, Report);

                oSingleAxisUI.DimensionSelected += axesSingle_DimensionSelected;
                oSingleAxisUI.AxisRefreshRequired += axesSingle_AxisRefreshRequired;

                m_oAllAxisControls.Add(oSingleAxisUI);

                oSingleAxisUI.UpdateAxis();
            }
            else
            {
                var oAxisListViewUI = e.Control as AxisListView;
                if (oAxisListViewUI != null)
                {
                    oAxisListViewUI.InitAxisListView(WorkbookSet, Report);

                    oAxisListViewUI.DimensionSelected += axesSingle_DimensionSelected;
                    oAxisListViewUI.AxisRefreshRequired += axesSingle_AxisRefreshRequired;

                    m_oAllAxisListViewControls.Add(oAxisListViewUI);

                    oAxisListViewUI.UpdateAxis();
                }
                else
                {

                    // Containers get the same handler, so axis controls added to them later are
                    // registered too. Children the container already holds when it is added are
                    // not examined.
                    e.Control.ControlAdded += panelAdditionalControls_ControlAdded;
                }
            }
        }

        /// <summary>
        /// Hook run when OK is clicked. The button's DialogResult is OK, set in the designer.
        /// </summary>
        public virtual void OnOKClick()
        {

        }

        private void butOK_Click(object sender, EventArgs e)
        {
            OnOKClick();
        }

        #endregion

        /// <summary>
        /// If the report is updated in the toolbar, we need to re-init the form
        /// </summary>
        private void reportToolbar1_ReportUpdated(object sender, EventArgs e)
        {
            ReportUpdated();
        }

        /// <summary>
        /// The hook runs before rebinding. m_strSaveReportXml is not retaken here, so Cancel still
        /// restores the XML captured by InitReport.
        /// </summary>
        private void reportToolbar1_NewReport(object sender, EventArgs e)
        {
            OnAfterNewReport();
            ReportUpdated();
        }

        /// <summary>
        /// Only a close reported as UserClosing discards changes. Other close reasons keep the
        /// edited report.
        /// </summary>
        private void BaseFormForReport_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closed by clicking the [x]
            // so discard the changes
            if (e.CloseReason == CloseReason.UserClosing)
                CancelChanges();
        }

        public virtual void OnColumnNonEmptyChanged()
        {

        }

        /// <summary>
        /// Forwards the toolbar's non-empty-columns change to the derived hook.
        /// </summary>
        private void reportToolbar1_ColumnNonEmptyChanged(object sender, EventArgs e)
        {
            OnColumnNonEmptyChanged();
        }
    }
}
