/*
 * A dropdown control that shows colour swatches for a workbook set, taken from the workbook's
 * colour profiles or its Excel palette, either sorted or replaced by the user's recent colours. It
 * also offers a transparency slider and a "More..." dialog. Init must run first, because it stores
 * the workbook set that UpdateColours, OnAfterSelect, UpdateSortBy and the menu handlers all use.
 * The chosen colour is held in two parts: an opaque RGB value, and an alpha read from the
 * trackbar. Swatch clicks, the dialog and the none label all end in OnAfterSelect, which records
 * the opaque colour among the recent colours and raises AfterSelect.
 */
namespace TalmeVio.Excel.UserInterface.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    using TalmeVio.Collections;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface.Controls.ColourPicker;
    using TalmeVio.Excel.UserInterface.Forms;
    using TalmeVio.Model;
    using TalmeVio.Resources;
    using TalmeVio.View;
    using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
    using Workbook = TalmeVio.Excel.Model.Workbook;

    /// <summary>
    /// Class to display a colour in the user interface
    /// </summary>
    public class ColourPickerDropdown : BaseUserControl
    {
        #region Fields

        /// <summary>
        /// Workbook set the colours are taken from
        /// </summary>
        private WorkbookSet _workbookSet;

        /// <summary>
        /// Colour to store in right click menu
        /// </summary>
        private Color _popupColour;

        /// <summary>
        /// Alpha channel is controlled separately
        /// </summary>
        private Color ColourWithoutAlpha;

        /// <summary>
        /// Backing field for AllowNone; its setter also sets the visibility of lblNone.
        /// </summary>
        private bool blnAllowNone;
        /// <summary>
        /// Current swatch ordering: Init loads it from user settings and UpdateSortBy writes it
        /// back after each change.
        /// </summary>
        private ColourInterfaceSortBy _sortBy;

        private System.ComponentModel.IContainer components = null;
        private Button butMore;
        private FlowLayoutPanel flowColours;
        private Label lblNone;
        private ToolStrip tsMain;
        private ToolStripButton tsNone;
        private ToolStripButton tsRGB;
        private ToolStripButton tsBright;
        private ToolStripButton tsRecent;
        private ContextMenuStrip mnuPopup;
        private ToolStripMenuItem mnuMoveUp;
        private ToolStripMenuItem mnuMoveDown;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mnuRemove;
        private ToolStripTrackBarItem transparencyTrackBar;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ColourPickerDropdown" /> class.
        /// </summary>
        public ColourPickerDropdown()
        {
            InitializeComponent();
            // A 0..255 range lets the trackbar value map one to one onto an alpha byte through
            // Alpha = 255 - value.
            this.transparencyTrackBar.TrackBar.Minimum = 0;
            this.transparencyTrackBar.TrackBar.Maximum = 255;
            // The slider starts hidden, but Alpha still reads the trackbar's value whether or not
            // the slider is visible.
            this.HasTransparency = false;
            this.tsMain.Focus();
        }
        #endregion Constructors

        /// <summary>
        /// Gets or sets GetExcelProfiles
        /// </summary>
        public static Func<object, List<Color>> GetExcelProfiles { get; set; }

        /// <summary>
        /// Update context menus to current language setting
        /// </summary>
        public override void UpdateMenus()
        {
            BaseUserControl.UpdateMenu(this.mnuPopup);
        }

        #region Events

        /// <summary>
        /// Event fired after the colour has been selected
        /// </summary>
        public event EventHandler AfterSelect;
        #endregion Events

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this instance is popup showing.
        /// </summary>
        /// <value><c>true</c> if this instance is popup showing; otherwise, <c>false</c>.</value>
        public bool PopupShowing { get; set; }

        /// <summary>
        /// Gets or sets the colour selected.
        /// </summary>
        public Color Colour
        {
            get
            {
                // Recombines the two parts: an opaque (255,10,20,30) with the trackbar at 55 gives
                // Alpha 200, so the result is (200,10,20,30).
                return Color.FromArgb(this.Alpha, this.ColourWithoutAlpha);
            }

            set
            {
                // Splits the value: the RGB part is forced opaque, and A is pushed into the
                // trackbar, so A = 0 moves the slider to 255.
                this.ColourWithoutAlpha = System.Drawing.Color.FromArgb(255, value);
                this.Alpha = value.A;
            }
        }

        /// <summary>
        /// Gets or sets whether the control displays transparency slider.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(false)]
        public bool HasTransparency
        {
            get { return this.transparencyTrackBar.Visible; }
            set { this.transparencyTrackBar.Visible = value; }
        }

        private int Transparency
        {
            get { return transparencyTrackBar.TrackBar.Value; }
            set { transparencyTrackBar.TrackBar.Value = value; }
        }

        private int Alpha
        {
            // The trackbar runs inverted: at 0 the colour is fully opaque (alpha 255), and at 255
            // it is fully transparent (alpha 0).
            get { return 255 - this.Transparency; }
            set { this.Transparency = 255 - value; }
        }
        #endregion Properties

        #region public methods

        /// <summary>
        /// Sets a new value to Colour while ensuring Alpha channel value remains unchanged.
        /// </summary>
        private void SetColourMaintainingAlpha(Color color)
        {
            // The RGB part is always replaced, but alpha changes only in the two cases below. With
            // alpha at 128, picking opaque red keeps 128. With alpha at 0, picking red with A =
            // 255 sets alpha to 255.
            this.ColourWithoutAlpha = System.Drawing.Color.FromArgb(255, color);
            if (color.A == 0)
            {
                // When color has full transparency, transparency bar should be all the way right
                this.Alpha = 0;
            }
            else if (this.Alpha == 0)
            {
                // When previous color had full transparency, clear it and display the new colour
                this.Alpha = color.A;
            }
        }

        private void OnAfterSelect(object sender, EventArgs e)
        {
            this.OnAfterSelect(e);
        }

        /// <summary>
        /// Raises the <see cref="E:AfterSelect" /> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected virtual void OnAfterSelect(EventArgs e)
        {
            // Add to TalmeVio recent colours collection (if not cleared)
            if (this.Colour.ToArgb() != this.NoneColor.ToArgb())
            {
                // Only the opaque part is stored. The check above compares ARGB integers, so a
                // colour equal to NoneColor (for example one just cleared through lblNone) is not
                // recorded.
                _workbookSet.UserSettings.RecentColours.AddFirstInLastOutUniquely(this.ColourWithoutAlpha, _workbookSet.UserSettings.MaxRecentColours);
            }

            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            EventHandler Handler = this.AfterSelect;
            if (Handler != null)
            {
                Handler(this, e);
            }
        }
        #endregion public methods

        #region ColourCleared event

        /// <summary>
        /// Occurs when a user clears a colour in the combobox
        /// </summary>
        public event EventHandler ColourCleared;

        /// <summary>
        /// Raises the <see cref="E:ColourCleared" /> event.
        /// </summary>
        protected virtual void OnColourCleared()
        {
            EventHandler oHandler = this.ColourCleared;
            if (oHandler != null)
            {
                oHandler(this, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// Click handler of the "More..." button.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // Raise AfterSelect so the dropdown closes before the nested dialog is shown.
            this.OnAfterSelect(new EventArgs());
            // The dialog is built from the workbook set's Application, so Init must have run
            // first.
            using (ColorPicker oDia = new ColorPicker(this._workbookSet.Application))
            {
                // The dialog is seeded with the opaque part, because its own alpha is not used.
                oDia.InitialColor = this.ColourWithoutAlpha;
                if (oDia.ShowDialog() == DialogResult.OK)
                {
                    // Color picker's alpha is always 255. Set the colour but keep the transparency slider intact.
                    this.SetColourMaintainingAlpha(oDia.SelectedColor);
                }
            }
            // The second raise reports the result: the new colour after OK, or the unchanged one
            // after Cancel. Either way the colour is added to the recent colours again.
            this.OnAfterSelect(new EventArgs());
        }

        /// <summary>
        /// Gets or sets the NoneColor.
        /// This can be set and it will be used as the 'no colour' value instead of Color.Empty
        /// </summary>
        public Color NoneColor { get; set; } = Color.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance passes through none colour option.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance passes through none; otherwise, <c>false</c>.
        /// </value>
        public bool AllowNone
        {
            get
            {
                return this.blnAllowNone;
            }

            set
            {
                this.blnAllowNone = value;
                // The flag and the visibility of the none label always move together.
                this.lblNone.Visible = value;
            }
        }

        /// <summary>
        /// Sets the clear button caption.
        /// </summary>
        /// <param name="caption">The caption.</param>
        public void SetClearButtonCaption(string caption)
        {
            // Replaces the designer's "None" caption on the clear label.
            this.lblNone.Text = caption;
        }

        /// <summary>
        /// Inits the specified workbook set.
        /// </summary>
        /// <param name="workbookSet">The workbook set.</param>
        internal void Init(WorkbookSet workbookSet)
        {
            // The workbook set is stored before UpdateSortBy, which rebuilds the swatches from it
            // and writes the sort mode back to its user settings.
            this._workbookSet = workbookSet;
            this.Colour = NoneColor;
            // The last sort mode saved in user settings is restored here, so the toolbar state
            // carries over between uses.
            this._sortBy = _workbookSet.UserSettings.ColourInterfaceSortBy;
            this.UpdateTooltips();
            this.UpdateSortBy();

            this.PopupShowing = false;
        }

        private void UpdateTooltips()
        {
            // Each tooltip's current text is used as the key to look up the resource text.
            this.tsNone.ToolTipText = TextResources.GetString(this.tsNone.ToolTipText);
            this.tsBright.ToolTipText = TextResources.GetString(this.tsBright.ToolTipText);
            this.tsRGB.ToolTipText = TextResources.GetString(this.tsRGB.ToolTipText);
            this.tsRecent.ToolTipText = TextResources.GetString(this.tsRecent.ToolTipText);
        }

        /// <summary>
        /// Updates the colours.
        /// </summary>
        public void UpdateColours()
        {
            // Before Init there is no workbook set, so the grid stays as it is.
            if (this._workbookSet == null)
                return;

            List<Color> colours = new List<Color>();

            Workbook oWorkbook = _workbookSet.GetWorkbook();
            
            Array oWorkbookColors;
            // The palette is read inside a locale scope from ExcelSafeLocale. It is read even when
            // colour profiles end up being used.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                oWorkbookColors = (Array)oWorkbook.ExcelWorkbook.get_Colors(Type.Missing);
            }

            // The old swatches are removed and disposed before the rebuild, so each call produces
            // a fresh set of items along with their event subscriptions.
            flowColours.Controls.ClearAndDispose();
            flowColours.SuspendLayout();

            if (oWorkbook.HasColorProfiles)
            {
                colours.AddRange(oWorkbook.ColourProfiles);
            }
            else
            {
                // Each palette entry is a double holding an OLE colour value. It is cast to int
                // and converted, with the OLE layout keeping red in the low byte.
                foreach (double colour in oWorkbookColors)
                {
                    Color col = ColorTranslator.FromOle((int)colour);
                    colours.Add(col);
                }
            }

            // In None mode the palette keeps its source order.
            if (_sortBy == ColourInterfaceSortBy.Brightness)
            {
                this.SortBrightness(colours);
            }
            else if (_sortBy == ColourInterfaceSortBy.RGB)
            {
                this.SortRGB(colours);
            }
            else if (_sortBy == ColourInterfaceSortBy.Recent)
            {
                // Recent mode throws away the workbook colours and shows the recent list in its
                // stored order.
                colours.Clear();
                colours.AddRange(_workbookSet.UserSettings.RecentColours);
            }


            foreach (Color oColour in colours)
            {
                // The swatch is highlighted when it equals the opaque current colour. Color
                // equality also compares named or known status, not only ARGB values.
                ColourPickerItem oSel = new ColourPickerItem(oColour, this.ColourWithoutAlpha == oColour);
                this.flowColours.Controls.Add(oSel);
                oSel.ColorSelected += this.oSel_ColorSelected;
                oSel.MouseDown += oSel_MouseDown;
            }


            flowColours.ResumeLayout();
        }

        /// <summary>
        /// Handles the MouseDown event of the oSel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
        private void oSel_MouseDown(object sender, MouseEventArgs e)
        {
            // The context menu edits the recent list, so it opens only in Recent mode and only for
            // a right click on a swatch.
            if (e.Button == MouseButtons.Right && sender is ColourPickerItem && this._sortBy == ColourInterfaceSortBy.Recent)
            {
                // The menu items do not receive the swatch, so its colour is kept in _popupColour.
                // PopupShowing stays true until the menu's Closing handler clears it.
                this.PopupShowing = true;
                ColourPickerItem oSel = (ColourPickerItem)sender;
                this._popupColour = oSel.Colour;
                this.mnuPopup.Show(oSel, e.Location);
            }
        }

        /// <summary>
        /// Sorts the colours by RGB
        /// </summary>
        private void SortRGB(List<Color> oAllColours)
        {
            oAllColours.Sort(ColorComparer.RGB);
        }

        /// <summary>
        /// Handles the ColorSelected event of the oSel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void oSel_ColorSelected(object sender, EventArgs e)
        {
            if (sender is ColourPickerItem)
            {
                ColourPickerItem oSel = (ColourPickerItem)sender;
                // A swatch choice keeps the slider's transparency unless one of the alpha rules in
                // SetColourMaintainingAlpha applies.
                this.SetColourMaintainingAlpha(oSel.Colour);
                this.OnAfterSelect(this, e);
            }
        }

        /// <summary>
        /// Sorts the colours into brightness
        /// </summary>
        /// <param name="oAllColours">All colours.</param>
        private void SortBrightness(List<Color> oAllColours)
        {
            oAllColours.Sort(ColorComparer.Brightness);
        }

        private void rdoBright_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateColours();
        }

        private void rdoRGB_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateColours();
        }

        private void rdoNone_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateColours();
        }

        /// <summary>
        /// Clearing sets the colour to NoneColor, so OnAfterSelect skips the recent list.
        /// ColourCleared is raised after AfterSelect.
        /// </summary>
        private void lblNone_Click(object sender, EventArgs e)
        {
            // Individual color-choice is cleared: set color to transparent
            this.Colour = NoneColor;
            this.OnAfterSelect(new EventArgs());
            this.OnColourCleared();
        }

        private void rdoRecent_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateColours();
        }

        private void tsNone_Click(object sender, EventArgs e)
        {
            // Each toolbar button sets the mode and then calls UpdateSortBy, which rebuilds the
            // grid and saves the mode.
            this._sortBy = ColourInterfaceSortBy.None;
            this.UpdateSortBy();
        }

        private void tsRGB_Click(object sender, EventArgs e)
        {
            this._sortBy = ColourInterfaceSortBy.RGB;
            this.UpdateSortBy();
        }

        private void tsBright_Click(object sender, EventArgs e)
        {
            this._sortBy = ColourInterfaceSortBy.Brightness;
            this.UpdateSortBy();
        }

        private void tsRecent_Click(object sender, EventArgs e)
        {
            this._sortBy = ColourInterfaceSortBy.Recent;
            this.UpdateSortBy();
        }

        private void UpdateSortBy()
        {
            // Exactly one of the four buttons ends up checked, matching _sortBy. The mode is saved
            // only after the grid has been rebuilt.
            this.tsBright.Checked = _sortBy == ColourInterfaceSortBy.Brightness;
            this.tsRGB.Checked = _sortBy == ColourInterfaceSortBy.RGB;
            this.tsNone.Checked = _sortBy == ColourInterfaceSortBy.None;
            this.tsRecent.Checked = _sortBy == ColourInterfaceSortBy.Recent;
            this.UpdateColours();
            _workbookSet.UserSettings.ColourInterfaceSortBy = _sortBy;
        }

        internal void Dropped()
        {
            // Gives focus to the toolbar when the dropdown opens, the same way the constructor
            // does.
            this.tsMain.Focus();
        }

        private void flowColours_MouseClick(object sender, MouseEventArgs e)
        {

        }

        private void mnuPopup_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // Clears the flag set in oSel_MouseDown, whatever the reason the menu closes.
            this.PopupShowing = false;
        }

        private void mnuRemove_Click(object sender, EventArgs e)
        {
            // Nothing happens if the colour has already left the recent list.
            if (_workbookSet.UserSettings.RecentColours.Contains(this._popupColour))
            {
                this._workbookSet.UserSettings.RecentColours.Remove(this._popupColour);
                this.UpdateColours();
            }
        }

        private void mnuMoveDown_Click(object sender, EventArgs e)
        {
            if (_workbookSet.UserSettings.RecentColours.Contains(this._popupColour))
            {
                // Example of moving down: in [A,B,C], B sits at 1; removing it gives [A,C], and
                // inserting at min(2,2) gives [A,C,B]. Moving C down puts it back at index 2, so
                // the list is unchanged.
                int i = _workbookSet.UserSettings.RecentColours.IndexOf(this._popupColour);
                _workbookSet.UserSettings.RecentColours.Remove(this._popupColour);
                _workbookSet.UserSettings.RecentColours.Insert(Math.Min(_workbookSet.UserSettings.RecentColours.Count, i + 1), this._popupColour);
                this.UpdateColours();
            }
        }

        private void mnuMoveUp_Click(object sender, EventArgs e)
        {
            if (_workbookSet.UserSettings.RecentColours.Contains(this._popupColour))
            {
                // Example of moving up: in [A,B,C], B sits at 1; removing it gives [A,C], and
                // inserting at max(0,0) gives [B,A,C]. A stays at index 0.
                int i = _workbookSet.UserSettings.RecentColours.IndexOf(this._popupColour);
                _workbookSet.UserSettings.RecentColours.Remove(this._popupColour);
                _workbookSet.UserSettings.RecentColours.Insert(Math.Max(0, i - 1), this._popupColour);
                this.UpdateColours();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The components container holds mnuPopup, so disposing the container also disposes
            // the context menu.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer layout: the toolbar holds the four sort buttons followed by the transparency
        /// slider, and tsNone starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ColourPickerDropdown));
            this.butMore = new Button();
            this.flowColours = new FlowLayoutPanel();
            this.lblNone = new Label();
            this.tsMain = new ToolStrip();
            this.tsNone = new ToolStripButton();
            this.tsRGB = new ToolStripButton();
            this.tsBright = new ToolStripButton();
            this.tsRecent = new ToolStripButton();
            this.transparencyTrackBar = new ToolStripTrackBarItem();
            this.mnuPopup = new ContextMenuStrip(this.components);
            this.mnuMoveUp = new ToolStripMenuItem();
            this.mnuMoveDown = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.mnuRemove = new ToolStripMenuItem();
            this.tsMain.SuspendLayout();
            this.mnuPopup.SuspendLayout();
            this.SuspendLayout();
            // 
            // butMore
            // 
            this.butMore.Location = new Point(135, 187);
            this.butMore.Name = "butMore";
            this.butMore.Size = new Size(56, 23);
            this.butMore.TabIndex = 0;
            this.butMore.Text = "More...";
            this.butMore.UseVisualStyleBackColor = true;
            this.butMore.Click += new EventHandler(this.button1_Click);
            // 
            // flowColours
            // 
            this.flowColours.AutoScroll = true;
            this.flowColours.BackColor = Color.White;
            this.flowColours.BackgroundImageLayout = ImageLayout.Center;
            this.flowColours.BorderStyle = BorderStyle.FixedSingle;
            this.flowColours.Location = new Point(3, 25);
            this.flowColours.Name = "flowColours";
            this.flowColours.Size = new Size(188, 156);
            this.flowColours.TabIndex = 1;
            this.flowColours.MouseClick += new MouseEventHandler(this.flowColours_MouseClick);
            // 
            // lblNone
            // 
            this.lblNone.BackColor = Color.White;
            this.lblNone.BorderStyle = BorderStyle.FixedSingle;
            this.lblNone.Location = new Point(3, 187);
            this.lblNone.Name = "lblNone";
            this.lblNone.Size = new Size(126, 23);
            this.lblNone.TabIndex = 5;
            this.lblNone.Text = "None";
            this.lblNone.TextAlign = ContentAlignment.MiddleCenter;
            this.lblNone.Visible = false;
            this.lblNone.Click += new EventHandler(this.lblNone_Click);
            // 
            // tsMain
            // 
            this.tsMain.GripStyle = ToolStripGripStyle.Hidden;
            this.tsMain.Items.AddRange(new ToolStripItem[] {
                this.tsNone,
                this.tsRGB,
                this.tsBright,
                this.tsRecent,
                this.transparencyTrackBar});
            this.tsMain.Location = new Point(0, 0);
            this.tsMain.Name = "tsMain";
            this.tsMain.Size = new Size(195, 26);
            this.tsMain.TabIndex = 7;
            this.tsMain.Text = "toolStrip1";
            // 
            // tsNone
            // 
            this.tsNone.Checked = true;
            this.tsNone.CheckOnClick = true;
            this.tsNone.CheckState = CheckState.Checked;
            this.tsNone.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tsNone.Image = (Image)resources.GetObject("tsNone.Image");
            this.tsNone.ImageTransparentColor = Color.Magenta;
            this.tsNone.Name = "tsNone";
            this.tsNone.Size = new Size(23, 23);
            this.tsNone.Text = "colourPickerExcelColours";
            this.tsNone.Click += new EventHandler(this.tsNone_Click);
            // 
            // tsRGB
            // 
            this.tsRGB.CheckOnClick = true;
            this.tsRGB.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tsRGB.Image = (Image)resources.GetObject("tsRGB.Image");
            this.tsRGB.ImageTransparentColor = Color.Magenta;
            this.tsRGB.Name = "tsRGB";
            this.tsRGB.Size = new Size(23, 23);
            this.tsRGB.Text = "colourPickerRGB";
            this.tsRGB.Click += new EventHandler(this.tsRGB_Click);
            // 
            // tsBright
            // 
            this.tsBright.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tsBright.Image = (Image)resources.GetObject("tsBright.Image");
            this.tsBright.ImageTransparentColor = Color.Magenta;
            this.tsBright.Name = "tsBright";
            this.tsBright.Size = new Size(23, 23);
            this.tsBright.Text = "colourPickerBrightness";
            this.tsBright.Click += new EventHandler(this.tsBright_Click);
            // 
            // tsRecent
            // 
            this.tsRecent.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tsRecent.Image = (Image)resources.GetObject("tsRecent.Image");
            this.tsRecent.ImageTransparentColor = Color.Magenta;
            this.tsRecent.Name = "tsRecent";
            this.tsRecent.Size = new Size(23, 23);
            this.tsRecent.Text = "colourPickerRecentColours";
            this.tsRecent.Click += new EventHandler(this.tsRecent_Click);
            // 
            // transparencyTrackBar
            // 
            this.transparencyTrackBar.BackColor = SystemColors.Control;
            this.transparencyTrackBar.Name = "transparencyTrackBar";
            this.transparencyTrackBar.Size = new Size(80, 23);
            this.transparencyTrackBar.Text = "transparencyTrackBar";
            this.transparencyTrackBar.ToolTipText = "Transparency";
            // 
            // mnuPopup
            // 
            this.mnuPopup.Items.AddRange(new ToolStripItem[] {
                this.mnuMoveUp,
                this.mnuMoveDown,
                this.toolStripSeparator1,
                this.mnuRemove});
            this.mnuPopup.Name = "mnuPopup";
            this.mnuPopup.Size = new Size(136, 76);
            this.mnuPopup.Closing += new ToolStripDropDownClosingEventHandler(this.mnuPopup_Closing);
            // 
            // mnuMoveUp
            // 
            this.mnuMoveUp.Name = "mnuMoveUp";
            this.mnuMoveUp.Size = new Size(135, 22);
            this.mnuMoveUp.Text = "MoveUp";
            this.mnuMoveUp.Click += new EventHandler(this.mnuMoveUp_Click);
            // 
            // mnuMoveDown
            // 
            this.mnuMoveDown.Name = "mnuMoveDown";
            this.mnuMoveDown.Size = new Size(135, 22);
            this.mnuMoveDown.Text = "MoveDown";
            this.mnuMoveDown.Click += new EventHandler(this.mnuMoveDown_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(132, 6);
            // 
            // mnuRemove
            // 
            this.mnuRemove.Name = "mnuRemove";
            this.mnuRemove.Size = new Size(135, 22);
            this.mnuRemove.Text = "Delete";
            this.mnuRemove.Click += new EventHandler(this.mnuRemove_Click);
            // 
            // ColourPickerDropdown
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.Controls.Add(this.tsMain);
            this.Controls.Add(this.lblNone);
            this.Controls.Add(this.flowColours);
            this.Controls.Add(this.butMore);
            this.Name = "ColourPickerDropdown";
            this.Size = new Size(195, 210);
            this.tsMain.ResumeLayout(false);
            this.tsMain.PerformLayout();
            this.mnuPopup.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
