/*
 * Shows the dimension placed on one report axis as a single label and lets the user change it by
 * drag and drop. Dropping an OLAP dimension or hierarchy node runs SetHierarchy. That moves the
 * dimension onto this axis, sends the axis's other dimensions back to where it came from, applies
 * default members when enabled, and raises AxisRefreshRequired, DimensionChanged and, when hosted,
 * DataChanged. Dragging the label starts a drag carrying a hierarchy node for the current
 * dimension, so two of these controls can swap dimensions. InitSingleDimensionAxis or
 * SetOlapContext must supply the report before DimensionUniqueName is read, because that getter
 * dereferences it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.HostedControls;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using System.Reflection;
using System.Collections;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class SingleDimensionAxis : UserControl, ISingleDimensionAxis
    {
        #region Local Vars
        private WorkbookSet m_oWorkbookSet;
        private Report m_oReport;
        private Axes _Axes;
        private bool _isHosted = false;
        /// <summary>
        /// Text shown when the axis has no dimension; SetLabel sets it and dropping a tree node
        /// clears it.
        /// </summary>
        private string _manualLabel;

        private System.ComponentModel.IContainer components = null;
        #endregion

        #region Events
        public event EventHandler<AxisRefreshEventArgs> AxisRefreshRequired;
        
        public event EventHandler DimensionSelected;
        public event EventHandler DimensionChanged;
        public event EventHandler<EventArgs<object[]>> DataChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Assigning the axis refreshes the label at once, so with no report yet UpdateAxis takes
        /// its empty-axis branch.
        /// </summary>
        public TalmeVio.Data.ReportDefinition.Axes Axes
        {
            get { return _Axes; }
            set
            {
                _Axes = value;
                UpdateAxis();
            }
        }

        public bool AllowAutomaticMemberSelection { get; set; }

        /// <summary>
        /// Returns an empty string when the axis holds no dimension; ApplyAutomaticMembers and the
        /// drag start test for that with IsNullOrEmpty.
        /// </summary>
        public string DimensionUniqueName
        {
            get
            {
                if (m_oReport.Axes[Axes].Dimensions.Count > 0)
                    return m_oReport.Axes[Axes].Dimensions.First().UniqueName;
                else
                    return "";
            }
        }

        public bool IsHosted
        {
            get { return _isHosted; }
            set 
            { 
                _isHosted = value;
                if(value)
                {
                    // A null Font makes the label inherit its container's font instead of the
                    // designer's Calibri 8.25; setting IsHosted back to false does not restore it.
                    lblDimension.Font = null;
                }
            }
        }
        #endregion

        #region Constructor
        public SingleDimensionAxis()
        {
            InitializeComponent();

            // Automatic member selection also needs the user setting checked in
            // ApplyAutomaticMembers.
            AllowAutomaticMemberSelection = true;
        }
        #endregion

        public void SetOlapContext(TalmeVio.Data.ReportDefinition.Axis axis)
        {
            // InitSingleDimensionAxis updates the label using the Axes value held before this
            // call; the Axes assignment then updates it again for the right axis.
            this.InitSingleDimensionAxis(ServiceProvider.Current.GetInstance<WorkbookSet>(), axis.Axes.Report);
            this.Axes = axis.ID;
        }

        #region Public Methods

        public void InitSingleDimensionAxis(WorkbookSet oWorkbookSet, Report oReport)
        {
            m_oWorkbookSet = oWorkbookSet;
            m_oReport = oReport;
            this.UpdateAxis();
        }

        /// <summary>
        /// Updates the axis display text, if its empty, then update the dimension value
        /// </summary>
        public void UpdateAxis()
        {
            // With no report or an empty axis the label falls back to the manual text, which is
            // null after a drop; DimensionChanged fires with wasDragged false, so no "dimdragged"
            // message goes out.
            if (m_oReport == null || m_oReport.Axes[Axes].Dimensions.Count == 0)
            {
                lblDimension.Text = _manualLabel;

                // If there is no dimension, lets notify the form that a dimension has changed. This would normally be sent after the dimension was dragged onto the control. 
                // But during initial rendering this will not have happened
                OnDimensionChanged(false);
            }
            else
            {
                // Only the first dimension on the axis is shown.
                lblDimension.Text = m_oReport.Axes[Axes].Dimensions[0].Caption;
            }
        }
        #endregion
        #region Selection Code

        private void lblDimension_Enter(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Mark the dimension as unselected
        /// </summary>
        private void lblDimension_Leave(object sender, EventArgs e)
        {
            ClearHighlight();
        }

        /// <summary>
        /// When we loose focus, remove highlight
        /// </summary>
        private void SingleDimensionAxis_Leave(object sender, EventArgs e)
        {
            ClearHighlight();
        }


        private void SingleDimensionAxis_Enter(object sender, EventArgs e)
        {
        }
        #endregion

        #region Drag / Drop methods

        /// <summary>
        /// Draw this dimension highlighted
        /// </summary>
        public void Highlight()
        {
            lblDimension.BackColor = SystemColors.Highlight;
            lblDimension.ForeColor = SystemColors.HighlightText;
        }

        public void ClearHighlight()
        {
            lblDimension.BackColor = System.Drawing.SystemColors.Window;
            lblDimension.ForeColor = System.Drawing.SystemColors.WindowText;
        }

        /// <summary>
        /// Mouse clicked
        /// </summary>
        private void lblDimension_MouseClick(object sender, MouseEventArgs e)
        {
            // Focusing the control lets its Leave event clear the highlight later.
            Highlight();
            OnDimensionSelected();

            this.Focus();
        }

        private void OnDimensionSelected()
        {
            EventHandler handler = DimensionSelected;
            if (handler != null)
                handler(this, new EventArgs());

            // Hosted controls also send "select" with the dimension's unique name through
            // DataChanged.
            if (IsHosted)
            {
                this.OnDataChanged("select", this.DimensionUniqueName);
            }
        }

        private void SingleDimensionAxis_DragOver(object sender, DragEventArgs e)
        {
            // Only arrays of OLAP tree nodes and variable view models are accepted; for anything
            // else Effect is left as it is and the highlight is removed.
            if (e.Data.GetDataPresent(typeof(OlapTreeNode[])) || e.Data.GetDataPresent(typeof(VariableViewModel)))
            {
                e.Effect = DragDropEffects.Move;
                Highlight();
            }
            else
            {
                ClearHighlight();
            }
        }

        private void SingleDimensionAxis_DragLeave(object sender, EventArgs e)
        {
            ClearHighlight();
        }

        public void ApplyAutomaticMembers()
        {
            if (!string.IsNullOrEmpty(DimensionUniqueName))
            {
                // Have automatic member selection
                Dimension oDim = m_oReport.FindDimension(DimensionUniqueName);

                // Default members are added only when the control allows it, the user setting is
                // on, the dimension has no selections yet and its type is not Standard.
                if (AllowAutomaticMemberSelection && m_oWorkbookSet.UserSettings.AutomaticMemberSelection)
                {
                    if (oDim.MemberSelections.Count == 0 && oDim.DimensionType != DimensionTypes.Standard)
                    {
                        var oDefMem = m_oWorkbookSet.DataEngine.InitMember(m_oReport.Connection, oDim.DefaultMember);
                        oDim.MemberSelections.Add(new MemberSelection(oDefMem, MemberSelectionType.Member, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Set the label of the control to be something else.
        /// </summary>
        /// <param name="label">The new text to use</param>
        public void SetLabel(string label)
        {
            // Stored so UpdateAxis can show it again whenever the axis is empty.
            _manualLabel = lblDimension.Text = label;
        }

        private void SingleDimensionAxis_DragDrop(object sender, DragEventArgs e)
        {
            ClearHighlight();

            if (e.Data.GetDataPresent(typeof(OlapTreeNode[])))
            {
                var dragNodes = (OlapTreeNode[])e.Data.GetData(typeof(OlapTreeNode[]));

                // Only the first dragged node is used; others in the array are ignored.
                OlapTreeNode oTreeNode = dragNodes.First();

                if (oTreeNode.Type == OlapObjectType.Dimension)
                {
                    // A dimension node is resolved to a hierarchy by asking the data engine for
                    // the dimension's "XL3_DEFAULT_HIERARCHY" property.
                    this.SetHierarchy(m_oWorkbookSet.DataEngine.GetDimProp(m_oReport.Connection,oTreeNode.UniqueName, "XL3_DEFAULT_HIERARCHY" ));
                }
                else if (oTreeNode.Type == OlapObjectType.Hierarchy)
                {
                    this.SetHierarchy(oTreeNode.UniqueName);
                }
                // Cleared for every tree-node drop, including node types that do not call
                // SetHierarchy.
                _manualLabel = null;
            }
            else if (e.Data.GetDataPresent(typeof(VariableViewModel)))
            {
                // A variable drop leaves the axis alone and is forwarded as "VariableSelected"
                // with the dropped view model.
                OnDataChanged("VariableSelected", GetDragDropInfo<VariableViewModel>(e.Data));
            }
        }

        // Try to get the d&d info that's being transported in the data object:
        private static T GetDragDropInfo<T>(IDataObject data)
        {
            // Returns default(T) when the format is absent, and also from the catch for any
            // failure below.
            if (!data.GetDataPresent(typeof(T)))
                return default(T);
            try
            {
                object result = data.GetData(typeof(T));
                if (result != null)
                    return (T)result;
                // When GetData yields null, reads non-public fields down the data object's
                // wrappers to a hashtable and takes the array in its first entry; a missing field,
                // a null or a bad cast ends in the catch.
                FieldInfo fi = data.GetType().GetField("innerData", BindingFlags.NonPublic | BindingFlags.Instance);
                result = fi.GetValue(data);
                fi = result.GetType().GetField("data", BindingFlags.NonPublic | BindingFlags.Instance);
                fi = result.GetType().GetField("innerData", BindingFlags.NonPublic | BindingFlags.Instance);
                result = fi.GetValue(result);
                fi = result.GetType().GetField("_innerData", BindingFlags.NonPublic | BindingFlags.Instance);
                result = fi.GetValue(result);
                fi = result.GetType().GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance);
                Hashtable ht = (Hashtable)fi.GetValue(result);
                object[] arr = (object[])ht.Cast<DictionaryEntry>().First().Value;

                // 0 = the Managed format + Native format, 1 = the Native format
                result = arr[0];
                fi = result.GetType().GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance);
                return (T)fi.GetValue(result);
            }
            catch
            {
                return default(T);
            }

        }

        #endregion

        #region Public Methods

        internal void SetHierarchy(string strDim)
        {
            // Live collection for this axis; after the move below it also contains the moved
            // dimension.
            DimensionCollection dims = m_oReport.Axes[Axes].Dimensions;
            // Only do Axis Refresh if there is a dimension change.
            if (dims.Count == 1 && dims[0].UniqueName == strDim)
            {
                // Nothing changes when the axis already holds exactly this one dimension, so no
                // refresh is raised.
                return;
            }

            var axesNeedingRefresh = new List<TalmeVio.Data.ReportDefinition.Axes>();

            // Save the existing first dimension to drop on the clicked axis.
            Dimension dim = m_oReport.FindDimension(strDim);

            // The dimension's former axis is recorded before the move; it is the only axis ever
            // added to the refresh list.
            var existingAxes = dim.Dimensions.Axis.ID;
            axesNeedingRefresh.Add(existingAxes);

            // Move it first, so that the default member selection works
            dim.Move(Axes);

            // Apply any automatic member selection changes
            ApplyAutomaticMembers();

            // Move the remainder of the clicked axis to the dragged tag
            if (dims.Count > 1)
            {
                // Walks backwards so indexes stay valid if moving takes items out of dims.
                // Example: this axis holds A and B is dragged from the rows axis; after the move A
                // and B are here, A goes to rows, and the list [rows, rows] becomes [rows].
                for (int loop = dims.Count - 1; loop >= 0; loop--)
                {
                    Dimension oDim2Go = dims[loop];
                    if (oDim2Go.UniqueName != dim.UniqueName)
                    {
                        oDim2Go.Move(existingAxes);
                        axesNeedingRefresh.Add(existingAxes);
                    }
                }
            }

            // Inform of any Axis Refreshes
            if (AxisRefreshRequired != null)
            {
                // Distinct collapses the repeated entries for the former axis into one.
                AxisRefreshRequired(this, new AxisRefreshEventArgs(axesNeedingRefresh.Distinct().ToList()));
            }

            UpdateAxis();
            OnDimensionChanged(true);

            // When focused, the highlight and selection events are raised again so listeners see
            // the new dimension.
            if (this.Focused)
            {
                this.Highlight();
                this.OnDimensionSelected();
            }
        }

        protected void OnDimensionChanged(bool wasDragged)
        {
            // DimensionChanged is always raised; only a drag in hosted mode also sends
            // "dimdragged".
            EventHandler handler = DimensionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);

            // No need to call it straight away as we might change the dimension again after this
            if(wasDragged && IsHosted)
            {
                this.OnDataChanged("dimdragged", new List<string>() { this.DimensionUniqueName });
            }
        }

        #endregion

        private void OnDataChanged(params object[] parms)
        {
            var handler = DataChanged;
            if (handler != null)
            {
                // By convention the first parameter is a command string ("select", "dimdragged",
                // "VariableSelected") and the rest is its payload.
                handler(this, new EventArgs<object[]>(parms));
            }
        }

        private void lblDimension_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (!string.IsNullOrEmpty(this.DimensionUniqueName))
                {
                    // Wraps the current dimension's hierarchy properties in a hierarchy node, so a
                    // drop on another axis control takes the hierarchy branch of DragDrop.
                    OlapTreeNode[] dragNodes = new OlapTreeNode[] { new OlapTreeNode(new HierarchyNode(m_oWorkbookSet.DataEngine, m_oReport.Connection, m_oWorkbookSet.DataEngine.GetHierProps(m_oReport.Connection, this.DimensionUniqueName), new OlapNodeOptions(TextResources.LangID))) };
                    this.DoDragDrop(dragNodes, DragDropEffects.Move);
                }
            }
        }

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.roundedPanel1 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.lblDimension = new System.Windows.Forms.Label();
            this.roundedPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanel1.Controls.Add(this.lblDimension);
            this.roundedPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel1.DrawBorder = true;
            this.roundedPanel1.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel1.Size = new System.Drawing.Size(133, 20);
            this.roundedPanel1.TabIndex = 0;
            // 
            // lblDimension
            // 
            this.lblDimension.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblDimension.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDimension.Location = new System.Drawing.Point(3, 3);
            this.lblDimension.Name = "lblDimension";
            this.lblDimension.Size = new System.Drawing.Size(127, 14);
            this.lblDimension.TabIndex = 1;
            this.lblDimension.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblDimension_MouseMove);
            this.lblDimension.Leave += new System.EventHandler(this.lblDimension_Leave);
            this.lblDimension.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lblDimension_MouseClick);
            this.lblDimension.Enter += new System.EventHandler(this.lblDimension_Enter);
            // 
            // SingleDimensionAxis
            // 
            this.AllowDrop = true;
            this.Controls.Add(this.roundedPanel1);
            this.Name = "SingleDimensionAxis";
            this.Size = new System.Drawing.Size(133, 20);
            this.DragOver += new System.Windows.Forms.DragEventHandler(this.SingleDimensionAxis_DragOver);
            this.Leave += new System.EventHandler(this.SingleDimensionAxis_Leave);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.SingleDimensionAxis_DragDrop);
            this.Enter += new System.EventHandler(this.SingleDimensionAxis_Enter);
            this.DragLeave += new System.EventHandler(this.SingleDimensionAxis_DragLeave);
            this.roundedPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private RoundedPanel roundedPanel1;
        private Label lblDimension;
    }

    /// <summary>
    /// Carries the axes whose contents changed so the listener can redraw them.
    /// </summary>
    public class AxisRefreshEventArgs : EventArgs
    {
        public System.Collections.ObjectModel.ReadOnlyCollection<Axes> AxisNeedRefreshing { get; private set; }

        public AxisRefreshEventArgs(List<Axes> axisToRefresh)
        {
            // AsReadOnly wraps the list rather than copying it; SetHierarchy passes a fresh list
            // built by Distinct().ToList().
            AxisNeedRefreshing = axisToRefresh.AsReadOnly();
        }
    }
}
