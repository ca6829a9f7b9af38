/*
 * Hosts a COM-visible Windows Forms control inside Excel that shows first, previous, next and last
 * buttons in a horizontal or vertical layout, plus a page-number box, and uses them to move a
 * Pager model between pages. SetObjects has to run before the methods that read _pager, because it
 * stores the model objects and then lays out, chooses button images and refreshes. A button click
 * or a typed page sets the model's CurrentPage and goes through PagingChanged. That either runs
 * the full RefreshPager or only updates button states, output cells and dependent reports. The
 * button image lists are static and shared by every instance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;

using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// User control for Excel to display a Pager
    /// </summary>
    [ComVisible(true)]
    [Guid("8B34D45C-240F-4A19-A34D-2D26BB1ACD2B")]
    [ProgId("TalmeVio.ExcelPager")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IExcelPager))]
    [ComSourceInterfaces(typeof(IExcelPagerEvents))]
    [ExcelResizeableControl(DefaultSize = "100, 40")]
    public class ExcelPager : ExcelResizeableControl, IExcelPager, TalmeVio.ViewModel.Interfaces.IFloatingUserControl
    {
        /// <summary>
        /// Set only by SetObjects through direct casts. A wrong argument type throws, and that
        /// exception is caught and shown there.
        /// </summary>
        private TalmeVio.Excel.Model.WorkbookSet _workbookset;
        private TalmeVio.Excel.Model.Workbook _workbook;
        private TalmeVio.Excel.Model.Worksheet _sheet;
        /// <summary>
        /// Most members dereference this without a null check. Only Guid and Delete handle it being
        /// unset.
        /// </summary>
        private Pager _pager;

        /// <summary>
        /// Because -1 matches no array index, the first SetupButtonImages call always assigns the
        /// lists.
        /// </summary>
        private int currentImageSize;   // -1 = not set, otherwise an index into the image lists

        /// <summary>
        /// True for the whole of RefreshPager. PagingChanged returns at once while it is set, so
        /// any change made while the refresh writes to the controls is ignored.
        /// </summary>
        private bool _inSetup;  // Flag to turn event processing off when initialised

        /// <summary>
        /// True only inside SetRefreshFormula. RefreshPager returns immediately while it is set.
        /// </summary>
        bool SettingRefreshFormula; // To prevent async updates getting caught in a loop

        /// <summary>
        /// Both button panels fill the same area, and SetupLayout keeps only one of them visible.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelHorizontal;
        private System.Windows.Forms.Button butLast;
        private System.Windows.Forms.Button butNext;
        private System.Windows.Forms.Button butPrev;
        private System.Windows.Forms.Button butFirst;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelVertical;
        private System.Windows.Forms.Button btnFirstV;
        private System.Windows.Forms.Button btnPrevV;
        private System.Windows.Forms.Button btnNextV;
        private System.Windows.Forms.Button btnLastV;
        private System.Windows.Forms.Panel panelPageInfo;
        private PagingTextBox txtPageInfo;
        private System.Windows.Forms.ContextMenuStrip mnuPopupMenu;
        private System.Windows.Forms.ToolStripMenuItem mnuEdit;
        private System.Windows.Forms.ToolStripMenuItem mnuDelete;
        private System.Windows.Forms.ToolStripMenuItem mnuAllowMoveSize;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ExcelPager()
        {
            // Must come first, because every later call in the constructor touches the
            // designer-created controls and menu.
            InitializeComponent();

            // Set up control own size
            InitialiseExcelResizeableControl();

            // The overridden setter also syncs the Move/Size menu check.
            MoveAndSizeEnabled = false;

            BaseUserControl.UpdateMenu(mnuPopupMenu);
            // Re-syncs the check state after UpdateMenu has run over the menu.
            SetToggleMoveSizeMenuItemImage();

            // Resets the image-size cache so SetupButtonImages below always assigns image lists.
            currentImageSize = -1;

            SetupButtonImages();

            // Ensures the ImageList is cleared up when we are
            Disposed += OnDisposed;
        }

        /// <summary>
        /// The image lists are static and shared by all pagers, so they are not disposed with this
        /// control. Only the buttons' references to them are dropped.
        /// </summary>
        private void OnDisposed(object sender, EventArgs e)
        {
            // Ensure all the references to our ImageLists are removed
            butFirst.ImageList = null;
            butPrev.ImageList = null;
            butNext.ImageList = null;
            butLast.ImageList = null;
            btnFirstV.ImageList = null;
            btnPrevV.ImageList = null;
            btnNextV.ImageList = null;
            btnLastV.ImageList = null;
        }

        /// <summary>
        /// Undocks both panels and sizes them to the control's new size, so SetupButtonImages can
        /// read a button size and pick a matching image list. Then it docks them back to Fill.
        /// </summary>
        private void ExcelPager_Resize(object sender, EventArgs e)
        {
            tableLayoutPanelHorizontal.Dock = DockStyle.None;
            tableLayoutPanelVertical.Dock = DockStyle.None;

            tableLayoutPanelHorizontal.Size = Size;
            tableLayoutPanelVertical.Size = Size;

            SetupButtonImages();

            tableLayoutPanelHorizontal.Dock = DockStyle.Fill;
            tableLayoutPanelVertical.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Gets the image lists for horizontal navigator buttons
        /// </summary>
        internal static ImageList[] NavImagesHoriz { get; private set; }

        /// <summary>
        /// Gets the image lists for vertical navigator buttons
        /// </summary>
        internal static ImageList[] NavImagesVert { get; private set; }

        /// <summary>
        /// Static constructor to set up ImageList collections for our navigation buttons
        /// </summary>
        static ExcelPager()
        {
            // Four lists at 16, 24, 32 and 48 pixels. Their position in the arrays is the size
            // index that SetupButtonImages uses.
            ImageList niFirst1 = new ImageList();
            ImageList niFirst2 = new ImageList();
            ImageList niFirst3 = new ImageList();
            ImageList niFirst4 = new ImageList();

            niFirst1.ImageSize = new Size(16, 16);
            niFirst2.ImageSize = new Size(24, 24);
            niFirst3.ImageSize = new Size(32, 32);
            niFirst4.ImageSize = new Size(48, 48);

            // Populate the images lists
            // The assumption is that all images are of the same size
            niFirst1.Images.AddRange(new Image[] { Properties.Resources.navfirst16, Properties.Resources.navprev16, Properties.Resources.navnext16, Properties.Resources.navlast16, Properties.Resources.navplay16, Properties.Resources.navpause16 });
            niFirst2.Images.AddRange(new Image[] { Properties.Resources.navfirst24, Properties.Resources.navprev24, Properties.Resources.navnext24, Properties.Resources.navlast24, Properties.Resources.navplay24, Properties.Resources.navpause24 });
            niFirst3.Images.AddRange(new Image[] { Properties.Resources.navfirst32, Properties.Resources.navprev32, Properties.Resources.navnext32, Properties.Resources.navlast32, Properties.Resources.navplay32, Properties.Resources.navpause32 });
            niFirst4.Images.AddRange(new Image[] { Properties.Resources.navfirst48, Properties.Resources.navprev48, Properties.Resources.navnext48, Properties.Resources.navlast48, Properties.Resources.navplay48, Properties.Resources.navpause48 });

            // Inside each list, indexes 0 to 3 are first, previous, next and last. These match the
            // ImageIndex values that InitializeComponent gives the buttons in both layouts.
            NavImagesHoriz = new ImageList[] { niFirst1, niFirst2, niFirst3, niFirst4 };

            // The vertical arrays mirror the horizontal ones with the same count and image sizes,
            // so one size index works for both.
            NavImagesVert = new ImageList[NavImagesHoriz.Length];

            for (int i = 0; i < NavImagesHoriz.Length; i++)
            {
                ImageList from = NavImagesHoriz[i];
                ImageList to = new ImageList();
                to.ImageSize = from.ImageSize;

                NavImagesVert[i] = to;

                foreach (Image im in from.Images)
                {
                    // RotateFlip changes the image in place, so each image is cloned first to
                    // leave the horizontal list untouched. Then it is turned a quarter turn
                    // clockwise.
                    Image im2 = (Image)im.Clone();
                    im2.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    to.Images.Add(im2);
                }
            }
        }

        private void SetupButtonImages()
        {
            // The size is measured on whichever layout's first button is visible, and the result
            // is used directly as an index into the four-entry arrays.
            int size = TableUIHelper.GetButtonSize(butFirst.Visible ? butFirst.Size : btnFirstV.Size);

            // If we already have the right size, do nothing
            if (size == currentImageSize)
                return;

            // All four buttons of a layout share one list, and each picks its glyph by its fixed
            // ImageIndex.
            butFirst.ImageList = butPrev.ImageList = butNext.ImageList = butLast.ImageList = NavImagesHoriz[size];
            btnFirstV.ImageList = btnPrevV.ImageList = btnNextV.ImageList = btnLastV.ImageList = NavImagesVert[size];

            currentImageSize = size;
        }

        /// <summary>
        /// Update the shape position to the same as the model
        /// </summary>
        public override void UpdateShapeLocation()
        {
            // There is nothing to move until a shape exists. Otherwise the shape takes the model's
            // position and size.
            if (Shape != null)
            {
                Shape.Top = _pager.Top;
                Shape.Left = _pager.Left;
                Shape.Width = _pager.Width;
                Shape.Height = _pager.Height;
            }
        }

        /// <summary>
        /// Put the model in the control, which refreshes the display
        /// </summary>
        /// <param name="oWorkbookset">The workbook set that this is associated with</param>
        /// <param name="oWB">The model of the workbook being used</param>
        /// <param name="oSheet">The model of the worksheet being used</param>
        /// <param name="oPager">The model of the medium being hosted</param>
        public void SetObjects(object oWorkbookset, object oWB, object oSheet, object oPager)
        {
            // Any failure in the casts or the setup is reported through MessageBox.Show and not
            // raised to the caller.
            try
            {
                _workbookset = (TalmeVio.Excel.Model.WorkbookSet)oWorkbookset;
                _workbook = (TalmeVio.Excel.Model.Workbook)oWB;
                _sheet = (TalmeVio.Excel.Model.Worksheet)oSheet;
                _pager = (Pager)oPager;

                SetupLayout();
                SetupButtonImages();
                RefreshPager();
            }
            catch (Exception e)
            {
                MessageBox.Show(e);
            }
        }

        /// <summary>
        /// Set up the control based on the model
        /// </summary>
        public void SetupLayout()
        {
            // Only Directions.Vertical selects the vertical panel. Any other layout value shows
            // the horizontal one.
            if (_pager.Layout == Directions.Vertical)
            {
                tableLayoutPanelHorizontal.Visible = false;
                tableLayoutPanelVertical.Visible = true;
            }
            else
            {
                tableLayoutPanelVertical.Visible = false;
                tableLayoutPanelHorizontal.Visible = true;
            }

            panelPageInfo.Visible = _pager.TextboxVisible;
        }

        /// <summary>
        /// Ensure the RefreshFormula is updated if necessary
        /// </summary>
        private void SetRefreshFormula()
        {
            try
            {
                // Set before the workbook write so that a RefreshPager reached during it returns
                // at once. The finally block clears the flag even if the write throws.
                SettingRefreshFormula = true;

                // The formula write happens inside an ExcelHideUpdate scope that is disposed right
                // after it.
                using (new ExcelHideUpdate(ExcelUserControl.WorkbookSet.Application))
                {
                    _workbook.SetRefreshFormula("pager", _pager);
                }
            }
            finally
            {
                SettingRefreshFormula = false;
            }
        }

        /// <summary>
        /// Refreshes the display and outputs from the pager model
        /// </summary>
        public void RefreshPager()
        {
            try
            {
                // Breaks the loop in which writing the refresh formula leads back into this
                // method.
                if (SettingRefreshFormula)
                    return;

                // Cleared in the finally block, so PagingChanged is blocked only for the duration
                // of this refresh.
                _inSetup = true;

                // Navigation works only when TotalSize is positive and the pager is enabled. For
                // example, a TotalSize of 0 disables both panels and the box, and blanks the text.
                if (_pager.TotalSize.Value > 0 && _pager.Enabled)
                {
                    tableLayoutPanelHorizontal.Enabled = tableLayoutPanelVertical.Enabled = txtPageInfo.Enabled = true;
                    // On the first page HasPagesBefore is false, so first and previous are greyed
                    // out. On the last page, next and last are greyed out.
                    butFirst.Enabled = butPrev.Enabled = btnFirstV.Enabled = btnPrevV.Enabled = _pager.HasPagesBefore;
                    butLast.Enabled = butNext.Enabled = btnLastV.Enabled = btnNextV.Enabled = _pager.HasPagesAfter;

                    txtPageInfo.PageCount = _pager.PageCount;
                    txtPageInfo.CurrentPage = _pager.CurrentPage;
                }
                else
                {
                    tableLayoutPanelHorizontal.Enabled = tableLayoutPanelVertical.Enabled = txtPageInfo.Enabled = false;
                    txtPageInfo.Text = "";
                }

                // This runs in both branches. The formula, then the output cells, then the
                // DataChanged notification are updated even when the pager is disabled.
                SetRefreshFormula();

                OutputCells();

                OnDataChanged();
            }
            finally
            {
                _inSetup = false;
            }
        }

        /// <summary>
        /// Mandatory override for pager
        /// </summary>
        public override Guid Guid
        {
            get
            {
                // Before SetObjects there is no model, so the control reports an empty Guid.
                if (_pager == null)
                    return Guid.Empty;

                return _pager.Guid;
            }
        }

        /// <summary>
        /// Gets the floating object associated with this control
        /// </summary>
        protected override IFloatingObject FloatingObject => _pager;

        /// <summary>
        /// Cancel the popup menu if context menus are turned off
        /// </summary>
        private void mnuPopupMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling in Opening stops the menu from showing at all.
            if (!ExcelUserControl.ShowContextMenu)
                e.Cancel = true;
        }

        /// <summary>
        /// Edit this pager
        /// </summary>
        private void mnuEdit_Click(object sender, EventArgs e)
        {
            EditPager();
        }

        /// <summary>
        /// Edit this pager
        /// </summary>
        public void EditPager()
        {
            try
            {
                // The form edits _pager. Only on OK is the layout reapplied, the placement copied
                // to the shape (except for dashboard items), and the pager sent back to page 0
                // through PagingChanged.
                using (PagerPropertiesForm form = new PagerPropertiesForm(ExcelUserControl.WorkbookSet, _workbook, _pager))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        SetupLayout();

                        if (!IsDashboardItem)
                        {
                            Shape.Placement = _pager.Placement;
                        }


                        _pager.CurrentPage = 0;
                        PagingChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Toggle moving/sizing the pager
        /// </summary>
        private void mnuAllowMoveSize_Click(object sender, EventArgs e)
        {
            try
            {
                // The overridden setter also updates the menu item's check mark.
                MoveAndSizeEnabled = !MoveAndSizeEnabled;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Delete this pager
        /// </summary>
        private void mnuDelete_Click(object sender, EventArgs e)
        {
            Delete();
        }

        /// <summary>
        /// Deletes this pager
        /// </summary>
        /// <returns>true if the pager has been deleted</returns>
        public bool Delete()
        {
            // With no model there is nothing to remove. The method returns false without asking
            // the user.
            if (_pager == null)
                return false;
            if (MessageBox.Show(Resources.TextResources.GetString("deletePagerCheck"),
                Resources.TextResources.GetString("TalmeVio"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }

            try
            {
                // Reports are refreshed from this pager before it is removed from the sheet. Then
                // the shape is deleted, Deleted is raised, and the book's reports are refreshed.
                // An exception part way leaves the earlier steps done and returns false.
                _workbook.RefreshReportFromPaging(_pager);
                _sheet.Pagers.Remove(_pager);
                DeleteShape();
                OnDeleted();

                Serialisers.ExcelBookReportsSerialiser.RefreshRequiredReports(_workbookset, _workbook);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
                return false;
            }
        }

        /// <summary>
        /// Event to notify the pager has been deleted
        /// </summary>
        public event EventHandler Deleted;

        /// <summary>
        /// Notifies this has been deleted
        /// </summary>
        private void OnDeleted()
        {
            // Copying to a local makes the null check and the call use the same delegate.
            EventHandler handler = Deleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set the checked state of the popup menu item to move/size
        /// </summary>
        private void SetToggleMoveSizeMenuItemImage()
        {
            mnuAllowMoveSize.Checked = MoveAndSizeEnabled;
        }

        /// <summary>
        /// Show first page
        /// </summary>
        private void butFirst_Click(object sender, EventArgs e)
        {
            // CurrentPage is zero-based. Page 0 is shown as 1 in the page-index output cell.
            _pager.CurrentPage = 0;
            PagingChanged();
        }

        /// <summary>
        /// Show previous page
        /// </summary>
        private void butPrev_Click(object sender, EventArgs e)
        {
            // No lower-bound check is made here. RefreshPager and PagingChanged disable this
            // button while HasPagesBefore is false.
            _pager.CurrentPage = _pager.CurrentPage - 1;
            PagingChanged();
        }

        /// <summary>
        /// Show next page
        /// </summary>
        private void butNext_Click(object sender, EventArgs e)
        {
            // No upper-bound check is made here. The button is disabled while HasPagesAfter is
            // false.
            _pager.CurrentPage = _pager.CurrentPage + 1;
            PagingChanged();
        }

        /// <summary>
        /// Show last page
        /// </summary>
        private void butLast_Click(object sender, EventArgs e)
        {
            // The last page is PageCount - 1. For example, 5 pages gives index 4.
            _pager.CurrentPage = _pager.PageCount - 1;
            PagingChanged();
        }

        /// <summary>
        /// User has entered a value into our pager
        /// </summary>
        private void txtPageInfo_CurrentPageChange(object sender, EventArgs e)
        {
            // The page from the text box goes straight to the model, and PagingChanged then
            // updates buttons, cells and reports.
            _pager.CurrentPage = txtPageInfo.CurrentPage;

            PagingChanged();

            // Force Excel to let us select the text box
            txtPageInfo.Focus();
        }

        private void PagingChanged()
        {
            // Ignores changes raised while RefreshPager is setting the controls.
            if (_inSetup)
                return;

            try
            {
                // With a TotalSizeCell the full refresh runs. Otherwise only the button states,
                // the output cells and dependent reports are updated, and the page box is left as
                // it is.
                if (_pager.TotalSizeCell != null)
                {
                    RefreshPager();
                }
                else
                {
                    butFirst.Enabled = butPrev.Enabled = btnFirstV.Enabled = btnPrevV.Enabled = _pager.HasPagesBefore;
                    butLast.Enabled = butNext.Enabled = btnLastV.Enabled = btnNextV.Enabled = _pager.HasPagesAfter;

                    OutputCells();

                    _workbook.RefreshReportFromPaging(_pager);
                    Serialisers.ExcelBookReportsSerialiser.RefreshRequiredReports(_workbookset, _workbook);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Overridden so that every change to the base flag also updates the Move/Size menu check.
        /// </summary>
        public override bool MoveAndSizeEnabled
        {
            get
            {
                return base.MoveAndSizeEnabled;
            }
            set
            {
                base.MoveAndSizeEnabled = value;

                SetToggleMoveSizeMenuItemImage();
            }
        }

        #region Output to Cells

        private void OutputCells()
        {
            // Nothing is written when the workbook set cannot update Excel, or when the pager has
            // no output range.
            if (!ExcelUserControl.WorkbookSet.CanUpdateExcel())
                return;

            if (_pager.HasOutputRange == false)
                return;

            // All cell writes happen inside a safe-locale scope and an ExcelHideUpdate scope, both
            // disposed in reverse order.
            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                using (new TalmeVio.Excel.Model.ExcelHideUpdate(ExcelUserControl.WorkbookSet.Application))
                {
                    // The page index is written one-based. CurrentPage 2 writes 3. When TotalSize
                    // is 0 it writes 0, whatever CurrentPage holds.
                    OutputCell(_pager.PageIndexOutputRange, _pager.TotalSize.Value == 0 ? 0 : _pager.CurrentPage + 1);
                    OutputCell(_pager.PageCountOutputRange, _pager.PageCount);
                    OutputCell(_pager.PageSizeOutputRange, _pager.PageSize.Value);
                    OutputCell(_pager.TotalSizeOutputRange, _pager.TotalSize.Value);
                    // CurrentIndex is also written one-based, so index 0 appears as 1.
                    OutputCell(_pager.RowIndexOutputRange, _pager.CurrentIndex + 1);
                }
            }
        }

        /// <summary>
        /// Writes one number to one range. A null range means that output is not configured and is
        /// skipped.
        /// </summary>
        private void OutputCell(TalmeVio.Model.Range range, double dbl)
        {
            if (range == null)
                return;

            object old = range.Value;
            // If the cell already holds the same double, nothing is written, so an unchanged value
            // causes no write to Excel.
            if (old is double && (double)old == dbl)
                return;

            range.Value = dbl;
        }

        #endregion

        /// <summary>
        /// Gets the TopLeftCell
        /// </summary>
        TalmeVio.Model.Range TalmeVio.ViewModel.Interfaces.IFloatingUserControl.TopLeftCell => TopLeftCell;

        /// <summary>
        /// Show our context menu due to de-selection
        /// </summary>
        public void ShowPopupMenu()
        {
            // Opens the same menu as a right-click, at the current screen cursor position.
            mnuPopupMenu.Show(Cursor.Position);
        }

        /// <summary>
        /// Returns the current bitmap representation of the control.
        /// </summary>
        public System.Drawing.Bitmap GetBitmap()
        {
            // The graphics object only supplies the resolution for the new bitmap and is disposed
            // here. The returned bitmap is not disposed, and the caller owns it.
            using (Graphics gr = CreateGraphics())
            {
                Bitmap bm = new Bitmap(Width, Height, gr);
                DrawToBitmap(bm, new Rectangle(0, 0, Width, Height));

                return bm;
            }
        }

        /// <summary>
        /// Called to register our control in our Factory
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction()]
        private static void ComRegister(Type t)
        {
            // Runs during COM registration and passes this type to the shared registration helper.
            TalmeVio.Excel.UserInterface.Interop.Com.Register(t);
        }

        /// <summary>
        /// Called to unregister our control in our Factory
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunction()]
        private static void ComUnregister(Type t)
        {
            // The counterpart of ComRegister, run during COM unregistration.
            TalmeVio.Excel.UserInterface.Interop.Com.Unregister(t);
        }

        /// <summary>
        /// Disposes only the designer container, which holds the popup menu. The shared image lists
        /// are not in it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanelHorizontal = new System.Windows.Forms.TableLayoutPanel();
            this.butLast = new System.Windows.Forms.Button();
            this.butNext = new System.Windows.Forms.Button();
            this.butPrev = new System.Windows.Forms.Button();
            this.butFirst = new System.Windows.Forms.Button();
            this.tableLayoutPanelVertical = new System.Windows.Forms.TableLayoutPanel();
            this.btnFirstV = new System.Windows.Forms.Button();
            this.btnPrevV = new System.Windows.Forms.Button();
            this.btnNextV = new System.Windows.Forms.Button();
            this.btnLastV = new System.Windows.Forms.Button();
            this.panelPageInfo = new System.Windows.Forms.Panel();
            this.txtPageInfo = new PagingTextBox();
            this.mnuPopupMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAllowMoveSize = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.tableLayoutPanelHorizontal.SuspendLayout();
            this.tableLayoutPanelVertical.SuspendLayout();
            this.panelPageInfo.SuspendLayout();
            this.mnuPopupMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanelHorizontal
            // 
            this.tableLayoutPanelHorizontal.ColumnCount = 4;
            this.tableLayoutPanelHorizontal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHorizontal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHorizontal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHorizontal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHorizontal.Controls.Add(this.butLast, 3, 0);
            this.tableLayoutPanelHorizontal.Controls.Add(this.butNext, 2, 0);
            this.tableLayoutPanelHorizontal.Controls.Add(this.butPrev, 1, 0);
            this.tableLayoutPanelHorizontal.Controls.Add(this.butFirst, 0, 0);
            this.tableLayoutPanelHorizontal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelHorizontal.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelHorizontal.Name = "tableLayoutPanelHorizontal";
            this.tableLayoutPanelHorizontal.RowCount = 1;
            this.tableLayoutPanelHorizontal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelHorizontal.Size = new System.Drawing.Size(462, 146);
            this.tableLayoutPanelHorizontal.TabIndex = 0;
            // 
            // butLast
            // 
            this.butLast.Dock = System.Windows.Forms.DockStyle.Fill;
            this.butLast.ImageIndex = 3;
            this.butLast.Location = new System.Drawing.Point(348, 3);
            this.butLast.Name = "butLast";
            this.butLast.Size = new System.Drawing.Size(111, 140);
            this.butLast.TabIndex = 3;
            this.butLast.UseVisualStyleBackColor = true;
            this.butLast.Click += new System.EventHandler(this.butLast_Click);
            // 
            // butNext
            // 
            this.butNext.Dock = System.Windows.Forms.DockStyle.Fill;
            this.butNext.ImageIndex = 2;
            this.butNext.Location = new System.Drawing.Point(233, 3);
            this.butNext.Name = "butNext";
            this.butNext.Size = new System.Drawing.Size(109, 140);
            this.butNext.TabIndex = 2;
            this.butNext.UseVisualStyleBackColor = true;
            this.butNext.Click += new System.EventHandler(this.butNext_Click);
            // 
            // butPrev
            // 
            this.butPrev.Dock = System.Windows.Forms.DockStyle.Fill;
            this.butPrev.ImageIndex = 1;
            this.butPrev.Location = new System.Drawing.Point(118, 3);
            this.butPrev.Name = "butPrev";
            this.butPrev.Size = new System.Drawing.Size(109, 140);
            this.butPrev.TabIndex = 1;
            this.butPrev.UseVisualStyleBackColor = true;
            this.butPrev.Click += new System.EventHandler(this.butPrev_Click);
            // 
            // butFirst
            // 
            this.butFirst.Dock = System.Windows.Forms.DockStyle.Fill;
            this.butFirst.ImageIndex = 0;
            this.butFirst.Location = new System.Drawing.Point(3, 3);
            this.butFirst.Name = "butFirst";
            this.butFirst.Size = new System.Drawing.Size(109, 140);
            this.butFirst.TabIndex = 0;
            this.butFirst.UseVisualStyleBackColor = true;
            this.butFirst.Click += new System.EventHandler(this.butFirst_Click);
            // 
            // tableLayoutPanelVertical
            // 
            this.tableLayoutPanelVertical.ColumnCount = 1;
            this.tableLayoutPanelVertical.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelVertical.Controls.Add(this.btnFirstV, 0, 0);
            this.tableLayoutPanelVertical.Controls.Add(this.btnPrevV, 0, 1);
            this.tableLayoutPanelVertical.Controls.Add(this.btnNextV, 0, 2);
            this.tableLayoutPanelVertical.Controls.Add(this.btnLastV, 0, 3);
            this.tableLayoutPanelVertical.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelVertical.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelVertical.Name = "tableLayoutPanelVertical";
            this.tableLayoutPanelVertical.RowCount = 4;
            this.tableLayoutPanelVertical.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelVertical.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelVertical.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelVertical.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelVertical.Size = new System.Drawing.Size(462, 146);
            this.tableLayoutPanelVertical.TabIndex = 0;
            this.tableLayoutPanelVertical.Visible = false;
            // 
            // btnFirstV
            // 
            this.btnFirstV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnFirstV.ImageIndex = 0;
            this.btnFirstV.Location = new System.Drawing.Point(3, 3);
            this.btnFirstV.Name = "btnFirstV";
            this.btnFirstV.Size = new System.Drawing.Size(456, 30);
            this.btnFirstV.TabIndex = 0;
            this.btnFirstV.UseVisualStyleBackColor = true;
            this.btnFirstV.Click += new System.EventHandler(this.butFirst_Click);
            // 
            // btnPrevV
            // 
            this.btnPrevV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnPrevV.ImageIndex = 1;
            this.btnPrevV.Location = new System.Drawing.Point(3, 39);
            this.btnPrevV.Name = "btnPrevV";
            this.btnPrevV.Size = new System.Drawing.Size(456, 30);
            this.btnPrevV.TabIndex = 1;
            this.btnPrevV.UseVisualStyleBackColor = true;
            this.btnPrevV.Click += new System.EventHandler(this.butPrev_Click);
            // 
            // btnNextV
            // 
            this.btnNextV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnNextV.ImageIndex = 2;
            this.btnNextV.Location = new System.Drawing.Point(3, 75);
            this.btnNextV.Name = "btnNextV";
            this.btnNextV.Size = new System.Drawing.Size(456, 30);
            this.btnNextV.TabIndex = 2;
            this.btnNextV.UseVisualStyleBackColor = true;
            this.btnNextV.Click += new System.EventHandler(this.butNext_Click);
            // 
            // btnLastV
            // 
            this.btnLastV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnLastV.ImageIndex = 3;
            this.btnLastV.Location = new System.Drawing.Point(3, 111);
            this.btnLastV.Name = "btnLastV";
            this.btnLastV.Size = new System.Drawing.Size(456, 32);
            this.btnLastV.TabIndex = 3;
            this.btnLastV.UseVisualStyleBackColor = true;
            this.btnLastV.Click += new System.EventHandler(this.butLast_Click);
            // 
            // panelPageInfo
            // 
            this.panelPageInfo.Controls.Add(this.txtPageInfo);
            this.panelPageInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelPageInfo.Location = new System.Drawing.Point(0, 146);
            this.panelPageInfo.Name = "panelPageInfo";
            this.panelPageInfo.Size = new System.Drawing.Size(462, 23);
            this.panelPageInfo.TabIndex = 4;
            // 
            // txtPageInfo
            // 
            this.txtPageInfo.AcceptsReturn = true;
            this.txtPageInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPageInfo.IntegersOnly = true;
            this.txtPageInfo.Location = new System.Drawing.Point(0, 0);
            this.txtPageInfo.Name = "txtPageInfo";
            this.txtPageInfo.Size = new System.Drawing.Size(462, 20);
            this.txtPageInfo.TabIndex = 0;
            this.txtPageInfo.CurrentPageChange += new System.EventHandler(this.txtPageInfo_CurrentPageChange);
            // 
            // mnuPopupMenu
            // 
            this.mnuPopupMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuEdit,
            this.mnuAllowMoveSize,
            this.mnuDelete});
            this.mnuPopupMenu.Name = "mnuPopupMenu";
            this.mnuPopupMenu.Size = new System.Drawing.Size(130, 70);
            this.mnuPopupMenu.Opening += new System.ComponentModel.CancelEventHandler(this.mnuPopupMenu_Opening);
            // 
            // mnuEdit
            // 
            this.mnuEdit.Name = "mnuEdit";
            this.mnuEdit.Size = new System.Drawing.Size(129, 22);
            this.mnuEdit.Text = "Edit";
            this.mnuEdit.Click += new System.EventHandler(this.mnuEdit_Click);
            // 
            // mnuAllowMoveSize
            // 
            this.mnuAllowMoveSize.CheckOnClick = true;
            this.mnuAllowMoveSize.Name = "mnuAllowMoveSize";
            this.mnuAllowMoveSize.Size = new System.Drawing.Size(129, 22);
            this.mnuAllowMoveSize.Text = "&Move/Size";
            this.mnuAllowMoveSize.Click += new System.EventHandler(this.mnuAllowMoveSize_Click);
            // 
            // mnuDelete
            // 
            this.mnuDelete.Name = "mnuDelete";
            this.mnuDelete.Size = new System.Drawing.Size(129, 22);
            this.mnuDelete.Text = "Delete";
            this.mnuDelete.Click += new System.EventHandler(this.mnuDelete_Click);
            // 
            // ExcelPager
            // 
            this.ContextMenuStrip = this.mnuPopupMenu;
            this.Controls.Add(this.tableLayoutPanelHorizontal);
            this.Controls.Add(this.tableLayoutPanelVertical);
            this.Controls.Add(this.panelPageInfo);
            this.Name = "UserControl1";
            this.Size = new System.Drawing.Size(462, 169);
            this.Resize += new System.EventHandler(this.ExcelPager_Resize);
            this.tableLayoutPanelHorizontal.ResumeLayout(false);
            this.tableLayoutPanelVertical.ResumeLayout(false);
            this.panelPageInfo.ResumeLayout(false);
            this.panelPageInfo.PerformLayout();
            this.mnuPopupMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region Explicit Interface

        /// <summary>
        /// The explicit interface members forward to the inherited Control properties, methods and
        /// events.
        /// </summary>
        int IExcelResizeableControl.Top
        {
            get { return Top; }
            set { Top = value; }
        }

        int IExcelResizeableControl.Left
        {
            get { return Left; }
            set { Left = value; }
        }

        int IExcelResizeableControl.Height
        {
            get { return Height; }
            set { Height = value; }
        }

        int IExcelResizeableControl.Width
        {
            get { return Width; }
            set { Width = value; }
        }

        string IExcelResizeableControl.Name
        {
            get { return Name; }
            set { Name = value; }
        }

        void IExcelUserControl.Invalidate()
        {
            Invalidate();
        }

        void IExcelUserControl.Update()
        {
            Update();
        }

        /// <summary>
        /// Handlers added through the interface attach directly to the control's own MouseClick
        /// event.
        /// </summary>
        event MouseEventHandler IExcelUserControlEvents.MouseClick
        {
            add { this.MouseClick += value; }
            remove { this.MouseClick -= value; }
        }

        event MouseEventHandler IExcelUserControlEvents.MouseDoubleClick
        {
            add { this.MouseDoubleClick += value; }
            remove { this.MouseDoubleClick -= value; }
        }

        #endregion
    }
}
