/*
 * Hosts a COM-visible task pane for editing a table's tabular report. SetContext takes the
 * workbook set, workbook and table. When the table's query is a TabularReport, it keeps that
 * report, makes a working copy and hands the copy to TabularReportDeisgnerHelper, which wires the
 * designer controls to it. Edits reach only the copy until ApplyChanges copies them back into the
 * report, raises UpdateRequested and updates the custom selection links. ApplyChanges runs from
 * the Apply button or, when the auto-apply box is checked, after each control change. Clear
 * disables the pane and drops all context.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Controller;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    [ComVisible(true)]
    [Guid("9BB9D5F0-E5BA-4D4A-B181-DF97C5B192E8")]
    [ProgId("TalmeVio.Excel.UserInterface.TablePane")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ITablePane))]
    public partial class TabularPane : CustomTaskPaneBase, ITablePane
    {
        #region Fields

        /// <summary>
        /// Created lazily by InitHelper and kept for the life of the pane, so its set-up and event
        /// subscriptions happen only once.
        /// </summary>
        private TabularReportDeisgnerHelper _helper;
        private WorkbookSet _workbookSet;
        private Workbook _workbook;

        // The table that is being shared for Custom Selection
        private TalmeVio.Model.Table _tbl;

        // The report being edited with the control
        private TabularReport _report;

        // The report being edited on the control
        private TabularReport _reportCopy;

        #endregion

        #region Design

        public TabularPane()
        {
        }

        /// <summary>
        /// Initialize the taskpane.
        /// </summary>
        /// <param name="dockPosition">The dock position</param>
        public override void Initialise(int dockPosition)
        {
            // Stores the dock position first. The designer controls do not exist until
            // InitializeComponent runs here, so Initialise must precede SetContext and Clear.
            base.Initialise(dockPosition);

            InitializeComponent();

            // The designer gives these four editors fixed positions inside panelSelectedCol;
            // docking each to Fill stacks them over the same area.
            memberPicker.Dock = DockStyle.Fill;
            tabularMemberTreeViewPicker1.Dock = DockStyle.Fill;
            tabularMeasureConfigurer1.Dock = DockStyle.Fill;
            tabularHierarchyLevelPicker1.Dock = DockStyle.Fill;
            
            BaseForm.UpdateControls(Controls);
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Sets the <see cref="WorkbookSet"/> and <see cref="Table"/> for Custom Selection.
        /// </summary>
        /// <param name="workbookSet">Must not be null</param>
        /// <param name="workbook">Must not be null</param>
        /// <param name="tbl">Must not be null</param>
        public void SetContext(WorkbookSet workbookSet, Workbook workbook, TalmeVio.Model.Table tbl)
        { 
            if (workbookSet == null || tbl == null)
            {
                Clear();
            }
            else
            {
                _workbookSet = workbookSet;
                _workbook = workbook;
                _tbl = tbl;

                if (tbl.Query is TabularReport)
                {
                    _report = (TabularReport)tbl.Query;
                    // The helper edits this copy, so the report on the table stays unchanged until
                    // ApplyChanges copies the edits back.
                    _reportCopy = new TabularReport();
                    CopyReport(_report, _reportCopy);
                    // Setting Checked from the saved setting raises CheckedChanged when the value
                    // differs, which can apply at once and writes the setting back.
                    chkAutoApply.Checked = _workbookSet.UserSettings.TaskPaneAutoApply;

                    Enabled = true;
                    // Runs after the context fields are set, so a newly built helper receives the
                    // current workbook set.
                    InitHelper();
                    _helper.InitControls(workbook, _reportCopy);
                }
                else
                {
                    // A table whose query is not a TabularReport leaves the pane disabled with
                    // empty controls.
                    _report = null;
                    _reportCopy = null;
                    Clear();
                }
            }
        }

        #endregion

        #region CustomTaskPaneBase Overrides

        /// <summary>
        /// Clear the Taskpane - this will keep the same Excel objects
        /// </summary>
        public override void Clear()
        {
            Enabled = false;
            _workbookSet = null;
            _workbook = null;
            _tbl = null;
            _report = _reportCopy = null;
            // The helper is still created if needed, so ClearControls can empty the designer
            // controls even when no context was ever set.
            InitHelper();
            _helper.ClearControls();
        }
        #endregion

        #region Private Methods

        private void InitHelper()
        {
            // Set-up and event wiring happen on the first call only; later calls just hand over
            // the workbook set when the helper reports none.
            if (_helper == null)
            {
                _helper = new TabularReportDeisgnerHelper(_workbookSet);
                _helper.SetupControls(tabularMetadataTree1, whereCols, selectCols, memberPicker, tabularMemberTreeViewPicker1, tabularHierarchyLevelPicker1, tabularMeasureConfigurer1, panelSelectedCol.Label);
                // Puts the measure editor first in the z-order among the stacked, filled editors
                // in panelSelectedCol.
                tabularMeasureConfigurer1.BringToFront();
                
                _helper.ColumnMoved += reportControl_Changed;  
                memberPicker.Changed += reportControl_Changed;
                tabularMemberTreeViewPicker1.Changed += reportControl_Changed;
                tabularMeasureConfigurer1.Changed += reportControl_Changed;
                tabularHierarchyLevelPicker1.Changed += reportControl_Changed;
            }
            else if (_helper.WorkbookSet == null)
                _helper.WorkbookSet = _workbookSet;
        }

        /// <summary>
        /// Every edit from the helper or a picker comes through here, so nothing reaches the report
        /// unless auto-apply is checked.
        /// </summary>
        private void reportControl_Changed(object sender, EventArgs e)
        {
             DoAutoApply();
        }

        private void applyButton_Click(object sender, EventArgs e)
        {
            try
            {
                ApplyChanges();
            }
            catch (Exception caught)
            {
                // Failures while applying are logged instead of propagating out of the click
                // handler.
                _logger.Error(caught, "applyButton_Click failed");
            }
        }

        private void ApplyChanges()
        {
            var controller = new TableController(_workbookSet.DataEngine, _tbl);

            // The copy is written back inside the scope returned by PreservePivotIfPossible, which
            // ends when the using block disposes it.
            using(controller.PreservePivotIfPossible())
            {
                CopyReport(_reportCopy, _report);
            }

            // We use the update event here to ensure that the workbook gets updated after
            // a change in the reportdesigner. As well as the table in the cube designer
            OnUpdateRequested(EventArgs.Empty);

            // Runs after UpdateRequested handlers have returned, so the links are updated once the
            // workbook update has been requested.
            var reportLinkController = new ReportLinkController(_workbook);
            reportLinkController.UpdateCustomSelectionLinks(_tbl);
        }
        private void DoAutoApply()
        {
            if (chkAutoApply.Checked)
            {
                try
                {
                    // Stays true for the whole ApplyChanges call, including while UpdateRequested
                    // handlers run; the finally block resets it even if applying throws.
                    IgnoreUpdateRequest = true;
                    ApplyChanges();
                }
                finally
                {
                    IgnoreUpdateRequest = false;
                }
            }
        }

        #endregion

        private void chkAutoApply_CheckedChanged(object sender, EventArgs e)
        {
            // The Apply button is usable only in manual mode; checking the box applies any pending
            // edits in the copy at once.
            applyButton.Enabled = !chkAutoApply.Checked;
            DoAutoApply();
            // Persists the choice in the workbook set's user settings so the next SetContext
            // restores it.
            _workbookSet.UserSettings.TaskPaneAutoApply = chkAutoApply.Checked;
        }

        /// <summary>
        /// True only while DoAutoApply is applying, so UpdateRequested handlers can tell an
        /// automatic apply from one started by the Apply button.
        /// </summary>
        public bool IgnoreUpdateRequest { get; private set; }

        #region Excel Callback Functions

        /// <summary>
        /// Make sure TalmeVio is registered for COM usage
        /// </summary>
        /// <param name="t"></param>
        [ComRegisterFunction]
        static void ComRegister(Type t)
        {
            // Called when the assembly is registered for COM; the work is delegated to
            // Com.Register.
            Com.Register(t);
        }

        /// <summary>
        /// Best effort at removing registration
        /// </summary>
        /// <param name="t"></param>
        [ComUnregisterFunction]
        static void ComUnregister(Type t)
        {
            Com.Unregister(t);
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
			// components is disposed only on an explicit dispose, not on the finalizer path.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		
		#endregion

	}
}
