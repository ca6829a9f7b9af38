/*
 * Provides a base form that translates its own texts, wires F1 to an online help button and saves
 * and restores window layout between sessions. UpdateForm and UpdateControl walk every control,
 * tool strip item and grid column, passing each text through TextResources.GetString. At run time
 * the constructor hooks Load and FormClosing. Load looks up a PersistedFormInfo in the static
 * FormInfo by the form's full type name and restores bounds, window state and child control
 * states. FormClosing writes the current state back into the same entry, so FormInfo must be set
 * before any form loads for layout to persist.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;

using System.Linq;
using System.Data.OleDb;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.Model;

using TalmeVio.Excel.UserInterface.Controls;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// This is the base form to use for all forms; it gives them 
    /// common behaviour
    /// </summary>
    /// 
    public class BaseForm : Form
    {

        #region Constructor

        /// <summary>
        /// You can edit this, but must call the inherited constructor.
        /// </summary>
        /// 
        public BaseForm()
            : base()
        {
            //Design mode is set before the constructor is called, 
            //so we can't use the DesignMode boolean
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                //Attach our standard events, which we will chain to.
                this.Load += new EventHandler(PersistentForm_Load);

                // Both handlers are attached only outside the designer, so layout persistence
                // never runs while the form is being designed.
                this.FormClosing += new FormClosingEventHandler(PersistentForm_FormClosing);

            }

            // Runs after the handlers are attached and before the lines below, which need
            // butBaseHelp to exist and must override the icon and taskbar values it sets.
            InitializeComponent();

            // A shared icon set once by the application replaces the icon from the designer
            // resources on every form.
            if (BaseForm.FormIcon != null)
            {
                this.Icon = BaseForm.FormIcon;
            }

            // only show in taskbar on windows 7+
            if (Environment.OSVersion.Version >= new Version(6, 1))
                ShowInTaskbar = true;

            // Swapping the image here, after InitializeComponent, replaces the small designer
            // image with the 32-pixel one.
            if (WorkbookSet.VeryHighDpi)
            {
                this.butBaseHelp.Image = Properties.Resources.Help_32;
            }
        }

        /// <summary>
        /// Rebuilds each list in place at 32x32, so controls already bound to the same ImageList
        /// object keep using it. Images are first copied with their keys into a temporary 32x32
        /// list, then the original is cleared, resized and refilled from that copy.
        /// </summary>
        protected static void FixImageListsForVeryHighDpi(params ImageList[] imageLists)
        {
            foreach (ImageList imlist in imageLists)
            {
                var resampledList = new ImageList();
                resampledList.ImageSize = new Size(32, 32);
                for (int i = 0; i <  imlist.Images.Count; i++)
                {
                    resampledList.Images.Add(imlist.Images.Keys[i], imlist.Images[i]);
                }
                imlist.Images.Clear();
                imlist.ImageSize = new Size(32, 32);
                for (int i = 0; i < resampledList.Images.Count; i++)
                {
                    imlist.Images.Add(resampledList.Images.Keys[i], resampledList.Images[i]);
                }
            }
        }

        /// <summary>
        /// Draws the image onto a new bitmap whose size is truncated to whole pixels. For example,
        /// a 15x15 image at scale 1.5 gives 22.5, cast down to 22x22. The caller owns the returned
        /// bitmap.
        /// </summary>
        internal static Image ScaleImage(Image image, float scale)
        {
            var res = new System.Drawing.Bitmap((int)(image.Width * scale), (int)(image.Height * scale));
            using (Graphics gfx = Graphics.FromImage(res as Image))
            {
                gfx.DrawImage(image, new Rectangle(0, 0, res.Width, res.Height));
            }
            return res;
        }

        #endregion

        #region Properties

        public static Icon FormIcon { get; set; }

        /// <summary>
        /// Backing field for HideHelpButton. Hiding the button also disables F1, because
        /// BaseForm_KeyDown checks the button's visibility.
        /// </summary>
        private bool m_blnHideHelpButton;

        public bool HideHelpButton
        {
            get { return m_blnHideHelpButton; }
            set { m_blnHideHelpButton = value; butBaseHelp.Visible = !m_blnHideHelpButton; }
        }

        /// <summary>
        /// Subclasses return context menus that are not in the Controls tree, so
        /// UpdateForm(BaseForm) can translate them too. Null means there are none.
        /// </summary>
        protected virtual IEnumerable<ContextMenuStrip> GetNonChildMenus()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Called by a form after InitializeComponent: translates its texts and menus as UpdateForm does.
        /// </summary>
        protected void InitForm()
        {
            UpdateForm(this);
        }

        #region Static Methods

        /// <summary>
        /// Translates the caption and every control below the form. KeyPreview is forced on so the
        /// form receives keys such as F1 first.
        /// </summary>
        public static void UpdateForm(Form form)
        {
            form.Text = Resources.TextResources.GetString(form.Text);

            UpdateControls(form.Controls);

            form.KeyPreview = true;
        }

        /// <summary>
        /// The cast calls the Form overload above, which avoids calling this method again, and then
        /// translates the extra menus.
        /// </summary>
        public static void UpdateForm(BaseForm form)
        {
            BaseForm.UpdateForm((Form)form);

            var nonchildmenus = form.GetNonChildMenus();
            if (nonchildmenus != null)
            {
                foreach (var menu in nonchildmenus)
                {
                    UpdateToolItems(menu.Items);
                }
            }
        }

        /// <summary>
        /// An exception from any control stops the loop and is shown as a message box, so later
        /// siblings in this collection are not translated. Parent collections carry on.
        /// </summary>
        public static void UpdateControls(Control.ControlCollection oControls)
        {
            try
            {
                foreach (Control oControl in oControls)
                {
                    UpdateControl(oControl);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Applies every matching type check in turn rather than stopping at the first one, and
        /// then recurses into the child controls.
        /// </summary>
        public static void UpdateControl(Control oControl)
        {
            if (oControl == null)
            {
                return;
            }

            // The right edge is taken before translation. A label whose width changes with its
            // text can then be moved back so that it keeps the same right edge.
            int nRight = oControl.Right;

            // TextBox and WebBrowser are skipped because their Text is content, not a label to
            // translate.
            if (!(oControl is TextBox) && !(oControl is WebBrowser))
            {
                oControl.Text = Resources.TextResources.GetString(oControl.Text);
            }

            if (oControl is ToolStrip)
            {
                UpdateToolItems(((ToolStrip)oControl).Items);
            }

            if (oControl is Label)
            {
                if (oControl.Text.EndsWith(":") && ((Label)oControl).TextAlign == ContentAlignment.TopRight)
                {
                    // Example: a right-aligned caption with Right 100 that becomes 60 pixels wide
                    // after translation gets Left 40.
                    oControl.Left = nRight - oControl.Width;
                }
            }

            if (oControl is ContextMenuStrip)
            {
                ContextMenuStrip oToolbar = (ContextMenuStrip)oControl;
                UpdateToolItems(oToolbar.Items);
            }

            // ListView column headers are not child controls, so they are translated here.
            if (oControl is ListView)
            {
                ListView oListView = (ListView)oControl;

                foreach (ColumnHeader oHeader in oListView.Columns)
                {
                    oHeader.Text = Resources.TextResources.GetString(oHeader.Text);
                }
            }

            if (oControl is DataGridView)
            {
                DataGridView dgv = (DataGridView)oControl;
                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    col.HeaderText = Resources.TextResources.GetString(col.HeaderText);
                    DataGridViewButtonColumn bcol = col as DataGridViewButtonColumn;
                    // Button text is translated only when the column shows the same text on every
                    // button.
                    if (bcol != null && bcol.UseColumnTextForButtonValue)
                    {
                        bcol.Text = Resources.TextResources.GetString(bcol.Text);
                    }
                }

            }

            if (oControl is Button)
            {
                // A button becomes the form's CancelButton if its DialogResult is Cancel or its
                // translated text is Cancel or Close. Only the first one found is used, because
                // CancelButton must still be null.
                if (((Button)oControl).DialogResult == DialogResult.Cancel || oControl.Text == Resources.TextResources.GetString("Cancel") || oControl.Text == Resources.TextResources.GetString("Close"))
                {
                    // try to hook up Cancel. Register with FindForm since the button may be added to the form after this is called.
                    try
                    {
                        var form = oControl.FindForm();
                        if (form != null && form.CancelButton == null)
                        {
                            // The help button is lined up with the cancel button's row.
                            // BaseForm_ClientSizeChanged later keeps it there.
                            form.CancelButton = (Button)oControl;
                            // move the help button on some forms
                            if (form is BaseForm)
                                ((BaseForm)form).butBaseHelp.Top = oControl.Top;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (oControl is ComboBox)
            {
                ComboBox oCombo = (ComboBox)oControl;
                // Walks backwards, and an item is replaced only when its translation differs.
                // IndexOf finds the first equal item, so the replacement is inserted at that
                // position.
                for (int i = oCombo.Items.Count - 1; i >= 0; i--)
                {
                    object obj = oCombo.Items[i];
                    if (obj is string)
                    {
                        int nIndex = oCombo.Items.IndexOf(obj);
                        string strNew = Resources.TextResources.GetString(obj.ToString());
                        if (strNew != obj.ToString())
                        {
                            oCombo.Items.Remove(obj);
                            oCombo.Items.Insert(nIndex, strNew);
                        }
                    }
                }
            }

            // Controls with their own translation logic run it after the generic steps above.
            if (oControl is Controls.ILocalisableControl)
            {
                ((Controls.ILocalisableControl)oControl).LocaliseControl();
            }

            UpdateControls(oControl.Controls);
        }

        /// <summary>
        /// Translates the tooltip and text of each item. Drop-down buttons, split buttons and menu
        /// items are searched recursively, so nested submenus at any depth are covered.
        /// </summary>
        public static void UpdateToolItems(ToolStripItemCollection oItems)
        {
            foreach (ToolStripItem oItem in oItems)
            {
                oItem.ToolTipText = Resources.TextResources.GetString(oItem.ToolTipText);
                oItem.Text = Resources.TextResources.GetString(oItem.Text);

                if (oItem is ToolStripDropDownButton)
                {
                    UpdateToolItems(((ToolStripDropDownButton)oItem).DropDownItems);
                }
                if (oItem is ToolStripSplitButton)
                {
                    UpdateToolItems(((ToolStripSplitButton)oItem).DropDownItems);
                }
                if (oItem is ToolStripMenuItem)
                {
                    UpdateToolItems(((ToolStripMenuItem)oItem).DropDownItems);
                }
            }
        }

        /// <summary>
        /// Each of these overloads passes every listed control's text through ReplaceQueryLanguage,
        /// using the data source or connection type it was given.
        /// </summary>
        public static void UpdateFormForConnectionType(TalmeVio.Model.IDataSourcedObject obj, params Control[] controls)
        {
            foreach (Control ctl in controls)
            {
                ctl.Text = TalmeVio.ViewModel.ConnectionTypeViewModel.ReplaceQueryLanguage(ctl.Text, obj);
            }
        }

        public static void UpdateFormForConnectionType(TalmeVio.Data.ConnectionType connType, params Control[] controls)
        {
            foreach (Control ctl in controls)
            {
                ctl.Text = TalmeVio.ViewModel.ConnectionTypeViewModel.ReplaceQueryLanguage(ctl.Text, connType);
            }
        }

        public static void UpdateFormForConnectionType(TalmeVio.Data.RelationalConnectionType connType, params Control[] controls)
        {
            foreach (Control ctl in controls)
            {
                ctl.Text = TalmeVio.ViewModel.ConnectionTypeViewModel.ReplaceQueryLanguage(ctl.Text, connType);
            }
        }
        #endregion

        #region Standard UI Code

        /// <summary>
        /// Override this where we have a *non-standard* height that the Help button should
        /// be anchored to. Returning null (the default) anchors the button using the following strategy:
        /// 
        ///    * If the CancelButton is set, the Help button is aligned with it
        ///    * If the CancelButton is not set, the Help button is positioned at the bottom of the form
        /// </summary>
        protected virtual int? HelpButtonBottom
        {
            get { return null; }
        }

        /// <summary>
        /// Places the help button at the left padding. Its vertical position is chosen in this
        /// order: HelpButtonBottom, then the cancel button's top, then the bottom of the client
        /// area.
        /// </summary>
        protected void BaseForm_ClientSizeChanged(object sender, EventArgs e)
        {
            butBaseHelp.Left = this.Padding.Left + 3;

            if (this.HelpButtonBottom.HasValue)
            {
                // Example: a client height of 264, HelpButtonBottom 10 and button height 23 give
                // Top 231.
                butBaseHelp.Top = this.ClientSize.Height - this.HelpButtonBottom.Value - butBaseHelp.Height;
            }

            else if (this.CancelButton != null)
            {
                butBaseHelp.Top = ((Control)this.CancelButton).Top;
            }
            else
            {
                // With no padding, 264 - 0 - 0 - 23 - 4 gives Top 237.
                butBaseHelp.Top = this.ClientSize.Height - Padding.Top - Padding.Bottom - butBaseHelp.Height - 4;
            }
        }

        /// <summary>
        /// Shows every form up the Owner chain and makes this one fully opaque. This is the reverse
        /// of MakeFormTransparent.
        /// </summary>
        private void MakeFormOpaque()
        {
            var cf = this.Owner;
            while (cf != null)
            {
                cf.Visible = true;
                cf = cf.Owner;
            }
            this.Opacity = 1.0d;
        }

        /// <summary>
        /// Hides every owner up the chain and makes this form half transparent.
        /// </summary>
        private void MakeFormTransparent()
        {
            var cf = this.Owner;
            while (cf != null)
            {
                cf.Visible = false;
                cf = cf.Owner;
            }
            this.Opacity = 0.5d;
        }

        /// <summary>
        /// The address is the fixed prefix followed by the form's Name, so each form type can open
        /// its own help page. Subclasses may override it.
        /// </summary>
        protected virtual string HelpUrl { get { return "https://help.vendor.example/" + this.Name; } }

        private void butBaseHelp_Click(object sender, EventArgs e)
        {
            // Hands the address to the shell, which opens it with the default handler.
            System.Diagnostics.Process.Start(this.HelpUrl);
        }

        private void BaseForm_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void BaseForm_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        /// <summary>
        /// F1 reaches the form before the focused control because KeyPreview is on. Marking the key
        /// handled stops the control from also acting on it.
        /// </summary>
        private void BaseForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.F1 && this.butBaseHelp.Visible)
            {
                butBaseHelp.PerformClick();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the form modally, hiding it first if it is already visible
        /// </summary>
        /// <param name="owner"></param>
        /// <returns></returns>
        public DialogResult SafeShowDialog(IWin32Window owner = null)
        {
            //ShowDialog misbehaves when the form is already visible,
            //so hide it first.
            if (this.Visible)
                this.Visible = false;

            // With no owner, the parameterless ShowDialog is used.
            if (owner == null)
                return ShowDialog();

            return ShowDialog(owner);
        }



        #endregion
        #region Handle the sub range
        /// <summary>
        /// Ties an optional range to a checkbox. A null range means unchecked; otherwise the box is
        /// checked and the picker shows the range.
        /// </summary>
        public static void SetupOptionalRangeSelector(TalmeVio.Model.Range rng, CheckBox chk, ExcelRangePicker picker)
        {
            if (rng == null)
            {
                chk.Checked = false;
            }
            else
            {
                chk.Checked = true;
                picker.SetSelection(rng);
            }
            EventHandler enabledHandler = (s, e) => { picker.Enabled = chk.Checked; };
            chk.CheckedChanged += enabledHandler;
            // Calling the handler once syncs the picker's Enabled state at once, before the user
            // changes anything. Each call to this method adds one more handler to the checkbox.
            enabledHandler(chk, EventArgs.Empty);
        }
        #endregion

        #region Persistent Desktop Layout

        /// <summary>
        /// When this is null, forms neither restore nor save their layout.
        /// </summary>
        public static FormInfo FormInfo { get; set; } // must be set by the consuming application

        /// <summary>
        /// Holds this form's entry in FormInfo from Load until closing. It stays null when
        /// persistence is off, and FormClosing then does nothing.
        /// </summary>
        private PersistedFormInfo _persistedinfo;

        /// <summary>
        /// Subclasses return false to opt out of saving and restoring layout.
        /// </summary>
        protected virtual bool PersistFormState
        {
            get { return true; }
        }

        /// <summary>
        /// If you need to make breaking changes to how the form looks (adding/moving/resizing controls), you should
        /// override this method and return a suitable Version here that gets stored for existing installs, so the 
        /// changes do not break how the form layout is restored.
        /// </summary>
        protected virtual Version FormDesignChangeVersion
        {
            get { return new Version(0, 0, 0, 0); }
        }

        /// <summary>
        /// The entry key is the form's full type name, so all instances of one form class share a
        /// saved layout.
        /// </summary>
        private void PersistentForm_Load(object sender, EventArgs e)
        {
            if (!this.PersistFormState || FormInfo == null)
                return;

            var key = GetType().FullName;

            if (FormInfo.Forms.TryGetValue(key, out _persistedinfo))
            {
                if (_persistedinfo.Version == null || _persistedinfo.Version >= FormDesignChangeVersion)
                {
                    Bounds = _persistedinfo.WindowBounds;

                    if (this.MdiParent == null)
                    {
                        // A top-level form is moved to the screen origin when its saved bounds
                        // touch no connected screen, for example after a monitor is removed.
                        bool blnPositionOK = Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(this.Bounds));
                        if (!blnPositionOK)
                        {
                            this.Location = new Point(0, 0);    // reset location if not in the bounds of a screen.
                        }
                    }
                    else
                    {
                        // An MDI child is checked against the MDI client area rather than the
                        // screens.
                        var oClient = this.MdiParent.Controls.OfType<MdiClient>().FirstOrDefault();
                        if (oClient != null)
                        {
                            if (!oClient.ClientRectangle.IntersectsWith(this.Bounds))
                            {
                                this.Location = new Point(0, 0);    // reset location if not in the bounds of its MDI client.
                            }
                        }
                    }

                    FormWindowState state = FormWindowState.Normal;

                    // fall back to Normal when the stored value is not a valid window state
                    if (System.Enum.IsDefined(typeof(FormWindowState), _persistedinfo.WindowState))
                    {
                        state = (FormWindowState)_persistedinfo.WindowState;
                    }

                    WindowState = state;


                    // Child controls are restored only when the saved form version is accepted.
                    this.SetChildControlStates(this.Controls, _persistedinfo);
                }
            }
            else
            {
                // On first use a new entry is created and filled from the form as it loads. It is
                // added to FormInfo at once.
                _persistedinfo = new PersistedFormInfo();
                _persistedinfo.Name = key;
                this.CapturePersistedState();

                FormInfo.Forms.Add(_persistedinfo.Name, _persistedinfo);
            }
        }

        /// <summary>
        /// Searches the whole control tree, including children of controls that do not persist
        /// themselves. Each control's data is applied only if its stored version is not older than
        /// that control's ControlDesignChangeVersion.
        /// </summary>
        private void SetChildControlStates(Control.ControlCollection controls, PersistedFormInfo persistedFormInfo)
        {
            foreach (Control c in controls)
            {
                IPersistableControl pc = c as IPersistableControl;
                if (pc != null && pc.PersistState)
                {
                    PersistedControlInfo data = persistedFormInfo.GetPersistedStateForControl(c);
                    if (data != null && (data.Version == null || data.Version >= pc.ControlDesignChangeVersion))
                    {
                        pc.SetPersistableState(data);
                    }
                }
                this.SetChildControlStates(c.Controls, persistedFormInfo);
            }
        }

        private void PersistentForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!this.PersistFormState || _persistedinfo == null)
                return;

            this.CapturePersistedState();
            this.PersistChildControlStates(this.Controls, _persistedinfo);
        }

        /// <summary>
        /// When the form is maximized or minimized, RestoreBounds is stored, so the next load gets
        /// the normal-size rectangle. The entry is stamped with the current assembly version, which
        /// Load compares with FormDesignChangeVersion.
        /// </summary>
        private void CapturePersistedState()
        {
            _persistedinfo.WindowState = (int)WindowState;
            _persistedinfo.WindowBounds = ((int)WindowState == (int)FormWindowState.Normal ? Bounds : RestoreBounds);
            _persistedinfo.Version = TalmeVio.Reflection.Assembly.GetVersion();
        }

        /// <summary>
        /// Creates fresh data for each persistable control in the tree and stores it in the form
        /// entry, replacing the entry for that control.
        /// </summary>
        private void PersistChildControlStates(Control.ControlCollection controls, PersistedFormInfo persistedFormInfo)
        {
            foreach (Control c in controls)
            {
                IPersistableControl pc = c as IPersistableControl;
                if (pc != null && pc.PersistState)
                {
                    PersistedControlInfo data = new PersistedControlInfo(c);
                    pc.GetPersistableState(data);
                    persistedFormInfo.SetPersistedStateForControl(c, data);
                }
                this.PersistChildControlStates(c.Controls, persistedFormInfo);
            }
        }

        #endregion

        /// <summary>
        /// A process-wide switch. When it is set, each BaseForm sets DialogResult to Cancel as it
        /// is shown, which closes a modal dialog at once with Cancel.
        /// </summary>
        public static bool DisableUI { get; set; }

        protected override void OnShown(EventArgs e)
        {
            if (DisableUI)
            {
                this.DialogResult = DialogResult.Cancel;
            }
            base.OnShown(e);
        }

        #region Designer

        /// <summary>
        /// Holds designer components so that Dispose can release them.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The help button is protected so subclasses can move it. UpdateControl also reaches it to
        /// align it with the cancel button.
        /// </summary>
        protected Button butBaseHelp;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// TabIndex 99999 puts the help button last in the tab order. ShowInTaskbar false here is
        /// overridden by the constructor on OS version 6.1 or later.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseForm));
            this.butBaseHelp = new Button();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Image = ((Image)(resources.GetObject("butBaseHelp.Image")));
            this.butBaseHelp.Location = new Point(2, 239);
            this.butBaseHelp.Name = "butBaseHelp";
            this.butBaseHelp.Size = new Size(22, 23);
            this.butBaseHelp.TabIndex = 99999;
            this.butBaseHelp.UseVisualStyleBackColor = true;
            this.butBaseHelp.Click += new EventHandler(this.butBaseHelp_Click);
            // 
            // BaseForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 264);
            this.Controls.Add(this.butBaseHelp);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "BaseForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "BaseForm";
            this.ClientSizeChanged += new EventHandler(this.BaseForm_ClientSizeChanged);
            this.KeyDown += new KeyEventHandler(this.BaseForm_KeyDown);
            this.KeyPress += new KeyPressEventHandler(this.BaseForm_KeyPress);
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(this.BaseForm_PreviewKeyDown);
            this.ResumeLayout(false);
        }

        #endregion

    }
}
