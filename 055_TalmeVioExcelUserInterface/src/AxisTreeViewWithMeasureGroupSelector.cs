/*
 * Wraps an AxisTreeView and adds a bottom panel that holds a measure group combo box and a search
 * box. SetOlapContext passes the context to the tree, keeps its own copy, and rechecks whether the
 * provider supports measure groups. A change in the combo selection limits which measure groups
 * the tree shows. Search text becomes the tree's Filter. Tree events are raised again from this
 * control, except AfterMoveObjects, which goes straight to the tree's event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.HostedControls;
using TalmeVio.ViewModel.ReportDefinition;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// A convenience wrapper around the TreeViewAxisView that contains both a measure group selector and
    /// a filter textbox. 
    /// </summary>
    /// <remarks>
    /// Consider removing support for IAxisTreeviewWithFilter if it starts taking up a lot of space. The filter text
    /// box's functionality is somewhat diluted by the fact it doesn't filter the measure tree too. Filtering by Measure 
    /// can be done by optionally showing rows on Filters axis.
    /// </remarks>
    public partial class AxisTreeViewWithMeasureGroupSelector : UserControl, IAxisTreeviewWithFilter
    {
        /// <summary>
        /// These three fields are set only by SetOlapContext. CheckMeasureGroupComboVisibility
        /// reads them later to set up the combo when only the show or minimise flags change.
        /// </summary>
        private DataEngine _dataEngine;
        private Connection _connection;
        private UserSettings _settings;
        private bool _minimiseMeasureGroupSelector;
        private bool _showMeasureGroupSelector;
        /// <summary>
        /// Cached result of the provider check. It is recomputed only when
        /// CheckMeasureGroupComboVisibility gets true, which happens in SetOlapContext, so toggling
        /// the show or minimise flags never queries the data engine.
        /// </summary>
        private bool _connectionSupportsMeasureGroups;

        public AxisTreeViewWithMeasureGroupSelector()
        {
            InitializeComponent();
            _measureGroupComboBox.CloseOnFirstClick = true;
            Forms.BaseForm.UpdateControl(this);

            // Raises the tree's data changes again as this control's own DataChanged event.
            _axisView.DataChanged += _axisView_DataChanged;

            // On very high DPI, the clear-search icon is swapped for the delete_24 resource.
            if (WorkbookSet.VeryHighDpi)
            {
                _picClearSearch.Image = Properties.Resources.delete_24;
            }
        }

        #region IAxisTreeView DataEngine/Connection
        /// <summary>
        /// The order matters: the fields must be assigned before the recheck, because the support
        /// test reads _connection and _dataEngine.
        /// </summary>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, Axis axis, IUserSettings settings)
        {
            _axisView.SetOlapContext(dataEngine, connection, axis, settings);
            _dataEngine = dataEngine;
            _connection = connection;
            // A null settings value casts to null. Any IUserSettings that is not a UserSettings
            // throws InvalidCastException here.
            _settings = (UserSettings)settings;
            CheckMeasureGroupComboVisibility(true);
        }


        private void OnDataChanged(params object[] parms)
        {
            DataChanged?.Invoke(this, new EventArgs<object[]>(parms));
        }

        private void _axisView_DataChanged(object sender, EventArgs<object[]> e)
        {
            // e.Data is already an object[], so the params call passes that same array on as it
            // is.
            OnDataChanged(e.Data);
        }

        public void Clear()
        {
            // With all nulls, the support check gives false, so the combo is disabled as well as
            // the tree being reset.
            SetOlapContext(null, null, null, null);
        }
        #endregion

        #region IAxisTreeView MeasureGroup

        private void _measureGroupComboBox_SelectionChanged(object sender, EventArgs e)
        {
            // The expanded state is saved before and restored after the change, so limiting the
            // visible groups does not collapse nodes the user had open.
            _axisView.SaveCurrentExpandedState();
            _axisView.SetVisibleMeasureGroups(_measureGroupComboBox.SelectedNames);
            _axisView.RestoreExpandedState();
            OnMeasureGroupsChanged(EventArgs.Empty);
            if (IsHosted)
            {
                // Only when hosted is the change also reported as DataChanged, tagged
                // "measuregroup" with the selected names.
                OnDataChanged("measuregroup", _measureGroupComboBox.SelectedNames);
            }
        }

        public event EventHandler MeasureGroupsChanged;

        protected virtual void OnMeasureGroupsChanged(EventArgs e)
        {
            MeasureGroupsChanged?.Invoke(this, e);
        }

        public OlapNodeOptions Options => _axisView.Options;
        #endregion

        #region IAxisTreeviewWithFilter

        private void ToggleMeasureGroupSelector(object sender, EventArgs e)
        {
            // Click handler of the corner button: it flips the minimised state, and the setter
            // refreshes the layout.
            MinimiseMeasureGroupSelector = !MinimiseMeasureGroupSelector;
        }

        [DefaultValue(false)]
        public bool MinimiseMeasureGroupSelector
        {
            get => _minimiseMeasureGroupSelector;
            set
            {
                _minimiseMeasureGroupSelector = value;
                // Passes false, so the layout is refreshed without asking the provider again.
                CheckMeasureGroupComboVisibility(false);
            }
        }

        [DefaultValue(false)]
        public bool ShowMeasureGroupSelector
        {
            get => _showMeasureGroupSelector;
            set
            {
                _showMeasureGroupSelector = value;
                CheckMeasureGroupComboVisibility(false);
            }
        }

        /// <summary>
        /// Combo enablement follows provider support, while panel visibility follows only the two
        /// flags. For example, Show=true and Minimise=false makes the panel visible and the button
        /// "˅". Setting Minimise=true hides the panel and the button shows "˄". While support
        /// holds, each call passes the context to the combo again.
        /// </summary>
        private void CheckMeasureGroupComboVisibility(bool recheckConnectionProps)
        {
            if (recheckConnectionProps)
            {         
                // The null tests short-circuit, so the provider is asked for
                // "MEASUREGROUP_SUPPORT" only for a non-null Analysis Services connection with an
                // engine.
                _connectionSupportsMeasureGroups = _connection != null && _dataEngine != null 
                                                                       && _connection.Type.IsAnalysisServices()                                                                  
                                                                       && _dataEngine.GetProviderSupportsProp(_connection, "MEASUREGROUP_SUPPORT");
            }

            if (_connectionSupportsMeasureGroups)
            {
                _measureGroupComboBox.Enabled = true;
                _measureGroupComboBox.SetOlapContext(_dataEngine, _connection, true, _settings);
            }
            else
            {
                _measureGroupComboBox.Enabled = false;
            }

            _measureGroupPanel.Visible = _measureGroupPanel.Enabled = ShowMeasureGroupSelector && !MinimiseMeasureGroupSelector;

            // Moves the button to the bottom-right corner of the control's current size on every
            // check.
            _togglePanelButton.Location = new Point(this.Width - _togglePanelButton.Width, this.Height - _togglePanelButton.Height);
      
            _togglePanelButton.Visible = true;
            _togglePanelButton.Text = _measureGroupPanel.Visible ? "˅" : "˄";
        }

        #endregion

        /// <summary>
        /// Reads the combo selection, not the tree. SetVisibleMeasureGroups changes only the tree,
        /// so the two can differ.
        /// </summary>
        public string[] VisibleMeasureGroups => _measureGroupComboBox.SelectedNames;

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Applies the control's font to the inner tree.
            _axisView.Font = this.Font;
        }

        #region Control Interface

        /// <summary>
        /// The members from here to the region end pass through to the inner tree.
        /// </summary>
        public bool AllowDrag
        {
            get => _axisView.AllowDrag;
            set => _axisView.AllowDrag = value;
        }

        public bool AllowDrop
        {
            get { return _axisView.AllowDrop; }
            set { _axisView.AllowDrop = value; }
        }

        [DefaultValue(false)]
        public bool MultiSelect
        {
            get { return _axisView.MultiSelect; }
            set { _axisView.MultiSelect = value; }
        }

        public bool ShowIcons
        {
            get { return _axisView.ShowIcons; }
            set { _axisView.ShowIcons = value; }
        }

        public bool ShowToolTips
        {
            get { return _axisView.ShowToolTips; }
            set { _axisView.ShowToolTips = value; }
        }

        public bool DragDimensionsAsHierarchies
        {
            get { return _axisView.DragDimensionsAsHierarchies; }
            set { _axisView.DragDimensionsAsHierarchies = value; }
        }

        public event TreeViewCancelEventHandler BeforeSelect;

        private void OnBeforeSelect(object sender, TreeViewCancelEventArgs e) => OnBeforeSelect(e);

        protected virtual void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            BeforeSelect?.Invoke(this, e);
        }

        public event TreeViewEventHandler AfterSelect;

        private void OnAfterSelect(object sender, TreeViewEventArgs e) => OnAfterSelect(e);

        protected virtual void OnAfterSelect(TreeViewEventArgs e)
        {
            AfterSelect?.Invoke(this, e);
        }


        public void UpdateTreeView()
        {
            _axisView.UpdateTreeView();
        }

        public void ClearSelection()
        {
            _axisView.ClearSelection();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public OlapTreeNode SelectedNode
        {
            get { return _axisView.SelectedNode; }
            set { _axisView.SelectedNode = value; }
        }

        #endregion

        internal OlapTreeNode[] GetNodesConvertingDimensionsToHierarchyNodes(IEnumerable<OlapTreeNode> nodes)
        {
            // Delegates to the tree so internal callers need not reach the private field.
            return _axisView.GetNodesConvertingDimensionsToHierarchyNodes(nodes);
        }


        private void _axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            // Raised again with this control as the sender.
            OnMoveObjectsRequired(e);
        }

        public event EventHandler<AxisViewModel.MoveObjectsEventArgs> MoveObjectsRequired;

        /// <summary>
        /// A bit of a kludge to make sure that I can update things required in hosted control event.
        /// Otherwise could have listened for the hosted control event, yet not have the IAxisTreeview implementation?
        /// </summary>
        public event EventHandler<EventArgs<object[]>> DataChanged;

        protected virtual void OnMoveObjectsRequired(AxisViewModel.MoveObjectsEventArgs e)
        {
            MoveObjectsRequired?.Invoke(this, e);
        }

        /// <summary>
        /// Pass the call through to the axisView's AfterMoveObjects. Maybe should expose AxisView publicly.
        /// </summary>
        public event EventHandler AfterMoveObjects
        {
            // Handlers attach to the tree's event directly, so they receive the inner tree as
            // sender, not this control.
            add => _axisView.AfterMoveObjects += value;
            remove => _axisView.AfterMoveObjects -= value;
        }

        [DefaultValue(false)]
        public bool AcceptDropPositioning
        {
            get => _axisView.AcceptDropPositioning;
            set => _axisView.AcceptDropPositioning = value;
        }

        public Report Report
        {
            get => _axisView.Report;
            set => _axisView.Report = value;
        }

        public bool IsHosted
        {
            get => _axisView.IsHosted;
            set
            {
                // Whatever value is assigned, line and root-line drawing are forced back on.
                _axisView.IsHosted = value;
                _axisView.ShowLines = true;
                _axisView.ShowRootLines = true;
            }
        }

        private void _txtSearch_TextChanged(object sender, EventArgs e)
        {
            // Runs on every keystroke. Only the axis tree is filtered, not the measure group
            // combo.
            _axisView.Filter = _txtSearch.Text;
        }

        private void _picClearSearch_Click(object sender, EventArgs e)
        {
            // Setting the text raises TextChanged, which resets the tree filter to empty.
            _txtSearch.Text = "";
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            // Changes the tree only. The combo's selected names stay as they were.
            _axisView.SetVisibleMeasureGroups(visibleMeasureGroups);
        }
    }
}
