/*
 * A WinForms control lists the dimensions that a report places on one axis, chosen by the Axes
 * property, and lets users drag dimensions onto it and off it. Setting Axes or calling
 * InitAxisListView rebuilds the list from the report, and the list stays empty until
 * InitAxisListView supplies a report. Dropping tree nodes moves each matching dimension onto this
 * axis, may add a default member selection, raises AxisRefreshRequired with the axes the
 * dimensions left, and then rebuilds the list. Dragging selected items out packages them as an
 * OlapTreeNode array, the same payload this control accepts.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Manages a <see cref="Dimension"/> on an <see cref="Axis"/>.
    /// </summary>
    public class AxisListView : UserControl
    {
        public AxisListView()
        {
            InitializeComponent();
            // Defaults to true, but the drop handler adds a member only when the user setting also
            // allows it.
            AllowAutomaticMemberSelection = true;
        }

        private WorkbookSet m_oWorkbookSet;
        private Report m_oReport;
        private Axes _Axes;
        private RoundedPanel roundedPanel1;
        private ListView listDimensions;
        private IContainer components = null;

        public Axes Axes
        {
            get
            {
                return _Axes;
            }

            set
            {
                _Axes = value;

                // The setter rebuilds at once. This is harmless before InitAxisListView, because
                // UpdateAxis skips the report lookup while the report is null.
                UpdateAxis();
            }
        }

        public bool AllowAutomaticMemberSelection { get; set; }

        public string DimensionUniqueName
        {
            get
            {
                if (listDimensions.SelectedItems.Count > 0)
                {
                    // Only the first selected item is reported, even when several are selected.
                    // The Tag holds the Dimension that UpdateAxis attached.
                    return ((Dimension)listDimensions.SelectedItems[0].Tag).UniqueName;
                }
                else
                {
                    return "";
                }
            }
        }

        public void InitAxisListView(WorkbookSet oWorkbookSet, Report oReport)
        {
            m_oWorkbookSet = oWorkbookSet;
            m_oReport = oReport;

            UpdateAxis();
        }

        public void UpdateAxis()
        {
            // Items are cleared first so that entries from a previous axis or report never linger.
            // Each new item keeps its Dimension in Tag for the selection and drag handlers.
            listDimensions.Items.Clear();

            if (m_oReport != null)
            {
                foreach (var dim in m_oReport.Axes[Axes].Dimensions)
                {
                    listDimensions.Items.Add(dim.Caption).Tag = dim;
                }
            }
        }

        private void lblDimension_Enter(object sender, EventArgs e)
        {
        }

        private void lblDimension_Leave(object sender, EventArgs e)
        {
        }

        private void SingleDimensionAxis_Leave(object sender, EventArgs e)
        {
            ClearHighlight();
        }

        private void Highlight()
        {
        }

        private void ClearHighlight()
        {
        }

        private void lblDimension_MouseClick(object sender, MouseEventArgs e)
        {
            Focus();
        }

        private void SingleDimensionAxis_DragOver(object sender, DragEventArgs e)
        {
            // Only an OlapTreeNode array is accepted. For any other payload, Effect is not set
            // here.
            if (e.Data.GetDataPresent(typeof(OlapTreeNode[])))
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

        public event EventHandler<AxisRefreshEventArgs> AxisRefreshRequired;

        public event EventHandler DimensionSelected;

        private void SingleDimensionAxis_DragDrop(object sender, DragEventArgs e)
        {
            ClearHighlight();

            if (e.Data.GetDataPresent(typeof(OlapTreeNode[])))
            {
                OlapTreeNode[] nodes = (OlapTreeNode[])e.Data.GetData(typeof(OlapTreeNode[]));

                var axes = new List<Axes>();

                foreach (OlapTreeNode node in nodes)
                {
                    string uniqueName = node.UniqueName;
                    // Resolves the dragged node's unique name to the report's own Dimension
                    // object, which is then moved.
                    Dimension dimension = m_oReport.FindDimension(uniqueName); // Get real dimension

                    // Read before Move so that it records the axis the dimension came from.
                    var oldAxis = dimension.Dimensions.Axis.ID;
                    axes.Add(oldAxis);

                    dimension.Move(Axes);

                    // A default member is added only when the control allows it, the user setting
                    // allows it, and the dimension has no selections yet.
                    if (AllowAutomaticMemberSelection
                        && m_oWorkbookSet.UserSettings.AutomaticMemberSelection
                        && dimension.MemberSelections.Count == 0)
                    {
                        Member defeultMember = m_oWorkbookSet.DataEngine.InitMember(m_oReport.Connection, dimension.DefaultMember);
                        dimension.MemberSelections.Add(new MemberSelection(defeultMember, MemberSelectionType.Include, 0));
                    }
                }

                // Distinct collapses repeats. For example, two dimensions dragged from the same
                // axis produce a one-element list.
                if (AxisRefreshRequired != null)
                    AxisRefreshRequired(this, new AxisRefreshEventArgs(axes.Distinct().ToList()));

                UpdateAxis();

                // After a drop, DimensionSelected is raised only if this control has focus.
                if (Focused)
                {
                    Highlight();
                    if (DimensionSelected != null)
                        DimensionSelected(this, new EventArgs());
                }
            }
        }

        private void lblDimension_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void listDimensions_MouseMove(object sender, MouseEventArgs e)
        {
            // Any mouse move with the left button held and a selection present starts a drag, with
            // no movement threshold.
            if (e.Button == MouseButtons.Left)
            {
                if (listDimensions.SelectedItems.Count > 0)
                {
                    var nodes = new List<OlapTreeNode>();

                    foreach (ListViewItem item in listDimensions.SelectedItems)
                    {
                        // Items whose Tag is not a Dimension are skipped, so the payload can be
                        // shorter than the selection.
                        if (item.Tag is Dimension)
                        {
                            string uniqueName = ((Dimension)item.Tag).UniqueName;

                            // Builds a fresh hierarchy node from the data engine for each
                            // dimension, so the drop target receives the same node type it would
                            // get from a tree.
                            var hProps = m_oWorkbookSet.DataEngine.GetHierProps(m_oReport.Connection, uniqueName);
                            var hierarchyNode = new TalmeVio.View.HierarchyNode(m_oWorkbookSet.DataEngine, m_oReport.Connection, hProps, new TalmeVio.View.OlapNodeOptions(TalmeVio.Resources.TextResources.LangID));

                            nodes.Add(new OlapTreeNode(hierarchyNode));
                        }
                    }

                    // DoDragDrop blocks until the drag ends. Its payload type matches the
                    // OlapTreeNode array check in the drop handlers.
                    DoDragDrop(nodes.ToArray(), DragDropEffects.Move);
                }
            }
        }

        private void listDimensions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (DimensionSelected != null)
                DimensionSelected(this, new EventArgs());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AllowDrop must stay true, or the DragOver and DragDrop handlers wired below never fire.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            roundedPanel1 = new RoundedPanel(components);
            listDimensions = new ListView();
            roundedPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // roundedPanel1
            // 
            roundedPanel1.BackColor = System.Drawing.SystemColors.Window;
            roundedPanel1.Controls.Add(listDimensions);
            roundedPanel1.Dock = DockStyle.Fill;
            roundedPanel1.DrawBorder = true;
            roundedPanel1.Location = new System.Drawing.Point(0, 0);
            roundedPanel1.Name = "roundedPanel1";
            roundedPanel1.Padding = new Padding(3);
            roundedPanel1.Size = new System.Drawing.Size(133, 20);
            roundedPanel1.TabIndex = 0;
            // 
            // listDimensions
            // 
            listDimensions.BorderStyle = BorderStyle.None;
            listDimensions.Dock = DockStyle.Fill;
            listDimensions.Location = new System.Drawing.Point(3, 3);
            listDimensions.Name = "listDimensions";
            listDimensions.Scrollable = false;
            listDimensions.Size = new System.Drawing.Size(127, 14);
            listDimensions.TabIndex = 0;
            listDimensions.UseCompatibleStateImageBehavior = false;
            listDimensions.View = System.Windows.Forms.View.SmallIcon;
            listDimensions.SelectedIndexChanged += new EventHandler(listDimensions_SelectedIndexChanged);
            listDimensions.MouseMove += new MouseEventHandler(listDimensions_MouseMove);
            // 
            // AxisListView
            // 
            AllowDrop = true;
            Controls.Add(roundedPanel1);
            Name = "AxisListView";
            Size = new System.Drawing.Size(133, 20);
            DragOver += new DragEventHandler(SingleDimensionAxis_DragOver);
            Leave += new EventHandler(SingleDimensionAxis_Leave);
            DragDrop += new DragEventHandler(SingleDimensionAxis_DragDrop);
            DragLeave += new EventHandler(SingleDimensionAxis_DragLeave);
            roundedPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
