/*
 * Shows a tree of set functions as nested rows. Each row can show an item control for its own
 * function or member set and a down arrow. Below that, it places one child row per nested set
 * function side by side, with combination-mode controls between neighbours. UpdateSetFunctions
 * builds the children recursively and tears down and rebuilds the whole layout each time it runs,
 * so the only per-child state is the child rows themselves. Changes travel upward by events: an
 * item edit rebuilds the row that owns it, a parent request makes the parent row rebuild, and an
 * all-functions change is passed up unchanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class SetFunctionRow : UserControl
    {
        /// <summary>
        /// Set only by the single-function constructor; this field and m_oMemberSet decide whether
        /// the row gets an item control, and when both are null the row shows only its children.
        /// </summary>
        private SetFunction m_oFunction;
        private SetFunctionCollection m_oSetFunctions;
        /// <summary>
        /// When true the rounded panel drops its border and goes transparent, so a lone child
        /// blends into the row above it.
        /// </summary>
        private bool m_blnOnlyChild;
        private WorkbookSet m_oWorkbookSet;
        private Workbook m_oWorkbook;
        private Connection m_oConnection;
        private Report m_oBaseReport;
        private Dimension m_oBaseDimension;
        private MemberSet m_oMemberSet;
        private System.ComponentModel.IContainer components = null;
        private FlowLayoutPanel flowItems;

        #region Events

        public event EventHandler AllSetFunctionsUpdated;
        /// <summary>
        /// Raises AllSetFunctionsUpdated with a fresh EventArgs; the null check avoids a
        /// NullReferenceException when nothing is subscribed.
        /// </summary>
        public virtual void OnAllSetFunctionsUpdated()
        {
            if (AllSetFunctionsUpdated != null)
            {
                AllSetFunctionsUpdated(this, new EventArgs());
            }
        }
        public event EventHandler SetFunctionsUpdated;
        /// <summary>
        /// A parent row subscribes to this event and rebuilds itself in response, so raising it
        /// asks the row above to redraw.
        /// </summary>
        public virtual void OnSetFunctionsUpdated()
        {
            if (SetFunctionsUpdated != null)
            {
                SetFunctionsUpdated(this, new EventArgs());
            }
        }
        #endregion

        #region

        public event EventHandler ChildSetFunctionUpdated;
        /// <summary>
        /// Adapter so a child row's ChildSetFunctionUpdated can be re-raised from this row,
        /// carrying the notice up one level at a time.
        /// </summary>
        private void OnChildSetFunctionUpdated(object sender, EventArgs e)
        {
            OnChildSetFunctionUpdated();
        }
        public virtual void OnChildSetFunctionUpdated()
        {
            EventHandler handler = ChildSetFunctionUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Built from a bare collection: neither m_oFunction nor m_oMemberSet is set, so no item
        /// control and no arrow are shown, only the children.
        /// </summary>
        public SetFunctionRow(SetFunctionCollection oSetFunctions, bool blnOnlyChild, WorkbookSet oWorkbookSet,
                                Workbook oWorkbook, Connection oConnection, Report oBaseReport,
                                Dimension oBaseDimension)
        {
            InitializeComponent();

            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;
            m_oConnection = oConnection;
            m_oBaseDimension = oBaseDimension;
            m_oBaseReport = oBaseReport;

            m_blnOnlyChild = blnOnlyChild;
            m_oSetFunctions = oSetFunctions;

            
            // UpdateSetFunctions reads every field assigned above, so it has to run after them.
            UpdateSetFunctions();
        }

        /// <summary>
        /// The member set's own SetFunctions become the children; this path builds the item from
        /// the member set and is the only one that passes the workbook to the item control.
        /// </summary>
        public SetFunctionRow(MemberSet oMemSet, bool blnOnlyChild, WorkbookSet oWorkbookSet,
                                Workbook oWorkbook, Connection oConnection, Report oBaseReport,
                                Dimension oBaseDimension)
        {
            InitializeComponent();

            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;
            m_oConnection = oConnection;
            m_oBaseDimension = oBaseDimension;
            m_oBaseReport = oBaseReport;

            m_blnOnlyChild = blnOnlyChild;
            m_oMemberSet = oMemSet;
            m_oSetFunctions = oMemSet.SetFunctions;

            
            UpdateSetFunctions();
        }

        /// <summary>
        /// Used for every child row; the function's nested SetFunctions become this row's children,
        /// which makes the construction recursive.
        /// </summary>
        public SetFunctionRow(SetFunction oFunction, bool blnOnlyChild, WorkbookSet oWorkbookSet, 
                                Workbook oWorkbook, Connection oConnection, Report oBaseReport,
                                Dimension oBaseDimension)
        {
            InitializeComponent();

            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;
            m_oConnection = oConnection;
            m_oBaseReport = oBaseReport;
            m_oBaseDimension = oBaseDimension;

            m_blnOnlyChild = blnOnlyChild;
            m_oFunction = oFunction;
            m_oSetFunctions = oFunction.SetFunctions;

            
            UpdateSetFunctions();
        }
        #endregion

        #region UpdateSetFunctions

        private void UpdateSetFunctions()
        {
            SuspendLayout();

            // InitializeComponent recreates the rounded panel, flow panel and image list, so the
            // table below goes into the fresh flowItems; clearing first keeps old children from
            // staying beside new ones.
            this.Controls.ClearAndDispose();
            InitializeComponent();
            
            if (m_blnOnlyChild)
            {
                roundedPanel1.DrawBorder = false;
                roundedPanel1.BackColor = Color.Transparent;
            }
            else
            {
                roundedPanel1.DrawBorder = true;
                roundedPanel1.BackColor = SystemColors.Info;
            }


            // Row 0 holds the item, the next row the optional arrow, and the row after that the
            // children, which grow across columns.
            TableLayoutPanel oTable = new TableLayoutPanel();
            oTable.GrowStyle = TableLayoutPanelGrowStyle.AddColumns;
            oTable.RowCount = 2;
            oTable.AutoSize = true;
            oTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Make sure any borders are up against the edges of cells, otherwise some full height lines disappear and others are double size
            oTable.Margin = new Padding(0);

            SetFunctionItemControl oFunctionItem = null;

            if (m_oFunction != null || m_oMemberSet != null)
            {
                if (m_oFunction != null)
                {
                    oFunctionItem = new SetFunctionItemControl(m_oFunction, m_oWorkbookSet, m_oConnection, m_oBaseReport, m_oBaseDimension);
                }
                else
                {
                    oFunctionItem = new SetFunctionItemControl(m_oMemberSet, m_oWorkbookSet, m_oWorkbook, m_oConnection, m_oBaseReport, m_oBaseDimension);
                }

                oFunctionItem.AllSetFunctionUpdated += new EventHandler(oFunctionItem_AllSetFunctionUpdated);
                oFunctionItem.SetFunctionUpdated += new EventHandler(oFunctionItem_SetFunctionUpdated);
                oFunctionItem.ParentSetFunctionUpdated += new EventHandler(oFunctionItem_ParentSetFunctionUpdated);

                oTable.Controls.Add(oFunctionItem, 0, 0);

                // The item size scales with the font: if "8" measures 7 by 15 pixels, the item
                // gets 38 by 60 (7 × 5.5 = 38.5, truncated).
                SizeF size = TextRenderer.MeasureText("8", Font);

                oFunctionItem.Size = new Size((int) (size.Width  * 5.5), (int) (size.Height * 4));
                oFunctionItem.Margin = new System.Windows.Forms.Padding(0);
                oFunctionItem.Dock = DockStyle.Fill;
            }

            flowItems.Controls.Add(oTable);

            // nXPos counts child columns; nYPos starts at row 1 and moves to row 2 when the arrow
            // takes row 1.
            int nXPos = 0;
            int nYPos = 1;
            
            PictureBox oPbx = null;

            // The arrow appears only when there is both an item above and at least one child
            // below.
            if (m_oSetFunctions.Count > 0 && oFunctionItem != null)
            {
                oPbx = new PictureBox();
                oPbx.Image = imageCombine.Images[1];
                oPbx.Width = oPbx.Image.Width;
                oPbx.Height = oPbx.Image.Height;
                oPbx.SizeMode = PictureBoxSizeMode.CenterImage;
                oPbx.Dock = DockStyle.Fill;
                oTable.RowCount++;

                oTable.Controls.Add(oPbx, 0, nYPos++);
            }

            // Each child gets blnOnlyChild true only when it is the sole entry, so a single child
            // is drawn without its own border.
            foreach (var oChildSetFunction in m_oSetFunctions)
            {
                // Create the child row
                SetFunctionRow oChildRow = new SetFunctionRow(oChildSetFunction,
                    m_oSetFunctions.Count == 1, m_oWorkbookSet,
                    m_oWorkbook, m_oConnection, m_oBaseReport, m_oBaseDimension);


                oTable.Controls.Add(oChildRow, nXPos++, nYPos);
                oChildRow.SetFunctionsUpdated += new EventHandler(oChildRow_SetFunctionsUpdated);
                oChildRow.AllSetFunctionsUpdated += new EventHandler(oChildRow_AllSetFunctionsUpdated);
                oChildRow.ChildSetFunctionUpdated += new EventHandler(OnChildSetFunctionUpdated);

                // Puts a combination control between neighbouring children but not after the last
                // one; the test compares against Last() by reference.
                if (oChildSetFunction != m_oSetFunctions.Last())
                {
                    CombinationModeControl pcCombinationControl = new CombinationModeControl(oChildSetFunction);
                    pcCombinationControl.Dock = DockStyle.Fill;
                    oTable.Controls.Add(pcCombinationControl, nXPos++, nYPos);
                }

                
            }

            if (oFunctionItem != null)
            {
                // Worked example: two children fill columns 0 (child), 1 (combination) and 2
                // (child), so nXPos ends at 3 and the item spans 4 columns.
                oTable.SetColumnSpan(oFunctionItem, nXPos+1);
            }

            if (oPbx != null)
            {
                oTable.SetColumnSpan(oPbx, nXPos + 1);
            }

            ResumeLayout();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Passed up unchanged, so the outermost row's subscriber hears of every all-functions
        /// change in the tree.
        /// </summary>
        private void oChildRow_AllSetFunctionsUpdated(object sender, EventArgs e)
        {
            OnAllSetFunctionsUpdated();
        }

        private void oFunctionItem_AllSetFunctionUpdated(object sender, EventArgs e)
        {
            OnAllSetFunctionsUpdated();
        }

        /// <summary>
        /// A child asked its parent, which is this row, to rebuild; after the rebuild the change is
        /// reported further up.
        /// </summary>
        private void oChildRow_SetFunctionsUpdated(object sender, EventArgs e)
        {
            UpdateSetFunctions();
            OnChildSetFunctionUpdated();
        }

        /// <summary>
        /// The item wants the row above this one to rebuild, so this row only raises the event its
        /// parent listens to.
        /// </summary>
        private void oFunctionItem_ParentSetFunctionUpdated(object sender, EventArgs e)
        {
            OnSetFunctionsUpdated();
        }

        /// <summary>
        /// The item's own function changed: only this row is rebuilt, then ancestors are notified.
        /// </summary>
        private void oFunctionItem_SetFunctionUpdated(object sender, EventArgs e)
        {
            UpdateSetFunctions();
            OnChildSetFunctionUpdated();
        }

        private void SetFunctionRow_ClientSizeChanged(object sender, EventArgs e)
        {
            // Centres the panel horizontally: a width of 200 with a 120-wide panel gives Left =
            // 40.
            roundedPanel1.Left = this.Width / 2 - roundedPanel1.Width / 2;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetFunctionRow));
            this.flowItems = new System.Windows.Forms.FlowLayoutPanel();
            this.imageCombine = new System.Windows.Forms.ImageList(this.components);
            this.roundedPanel1 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.roundedPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowItems
            // 
            this.flowItems.AutoSize = true;
            this.flowItems.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowItems.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowItems.Location = new System.Drawing.Point(3, 3);
            this.flowItems.Name = "flowItems";
            this.flowItems.Size = new System.Drawing.Size(0, 0);
            this.flowItems.TabIndex = 0;
            this.flowItems.WrapContents = false;
            // 
            // imageCombine
            // 
            this.imageCombine.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageCombine.ImageStream")));
            this.imageCombine.TransparentColor = System.Drawing.Color.Transparent;
            this.imageCombine.Images.SetKeyName(0, "add.png");
            this.imageCombine.Images.SetKeyName(1, "arrow_down_blue.png");
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.AutoSize = true;
            this.roundedPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.roundedPanel1.BackColor = System.Drawing.SystemColors.Info;
            this.roundedPanel1.Controls.Add(this.flowItems);
            this.roundedPanel1.DrawBorder = false;
            this.roundedPanel1.Location = new System.Drawing.Point(3, 3);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel1.Size = new System.Drawing.Size(9, 9);
            this.roundedPanel1.TabIndex = 1;
            // 
            // SetFunctionRow
            // 
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.roundedPanel1);
            this.Name = "SetFunctionRow";
            this.Size = new System.Drawing.Size(15, 15);
            this.ClientSizeChanged += new System.EventHandler(this.SetFunctionRow_ClientSizeChanged);
            this.roundedPanel1.ResumeLayout(false);
            this.roundedPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Both are recreated by every InitializeComponent call, so any reference to them kept from
        /// before a rebuild points at disposed controls.
        /// </summary>
        private ImageList imageCombine;
        private RoundedPanel roundedPanel1;
    }
}
