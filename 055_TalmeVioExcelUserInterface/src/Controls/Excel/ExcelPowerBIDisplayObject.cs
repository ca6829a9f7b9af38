/*
 * Shows Power BI content inside an Excel-hosted control by loading a web host page in an embedded
 * browser and then calling a script function in that page. SetObjects stores the workbook, sheet
 * and display-object models, and RefreshPowerBIObject navigates to HostUrl only once both a
 * display object and an access token exist. When the host page finishes loading,
 * Browser_DocumentCompleted serialises filters and embed options to JSON, passes them to the
 * page's load function, and registers a refresh formula on the workbook. Script in the page
 * reports filter changes back through ScriptRelay to FiltersChanged, which hands them to
 * PowerBIController. Subclasses must supply HostUrl, EmbedUrl, LoadFunctionName,
 * RefreshFormulaType, RemoveObject and Edit, because the base versions throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.PowerBI.Json;

using Newtonsoft.Json;

using Resources = TalmeVio.Excel.UserInterface.Properties.Resources;
using TextResources = TalmeVio.Resources.TextResources;
using Filter = TalmeVio.Model.PowerBI.Json.Filter;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// ClassInterfaceType.None exposes only the listed interfaces to COM, so COM callers reach
    /// members through IExcelPowerBIDisplayObject and receive events through
    /// IExcelPowerBIDisplayObjectEvents.
    /// </summary>
    [Guid("3A0399A9-9AC6-4FFD-8D9E-BED48663F8BC")]
    [ProgId("TalmeVio.ExcelPowerBIDisplayObject")]
    [ComDefaultInterface(typeof(IExcelPowerBIDisplayObject))]
    [ComSourceInterfaces(typeof(IExcelPowerBIDisplayObjectEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [SuppressMessage("StyleCop.CSharp.AccessibilityRules", "SA1303:ConstFieldNamesMustBeginWithUpperCaseLetter", Justification = "Prefery _ to m_ for private members.")]
    public class ExcelPowerBIDisplayObject : ExcelResizeableControl, IExcelPowerBIDisplayObject, ViewModel.Interfaces.IPowerBIDataContainer
    {
        /// <summary>
        /// Backing field for AccessToken; while it is null, no navigation or embedding takes place.
        /// </summary>
        private string _accessToken;

        #region Constructor

        public ExcelPowerBIDisplayObject()
        {
            this.InitializeComponent();
            this.InitialiseExcelResizeableControl();
            // Starts with move and size switched off, so the menu tick set just below begins
            // cleared.
            this.MoveAndSizeEnabled = false;            

            BaseUserControl.UpdateMenu(this.BrowserMenu);
            this.SetToggleMoveSizeMenuItemImage();

            this.Browser.IsWebBrowserContextMenuEnabled = false;

            // Script in the loaded page reaches this object through window.external, which is how
            // the page calls FiltersChanged.
            this.Browser.ObjectForScripting = new ScriptRelay(this);

            if (ExcelUserControl.WorkbookSet == null)
            {
                return;
            }
        }

        /// <summary>
        /// Change the look of the Toggle Move and Size menu selection depending on the state.
        /// </summary>
        private void SetToggleMoveSizeMenuItemImage()
        {
            // A null image removes the tick, so the tick shows only while MoveAndSizeEnabled is
            // true.
            this.moveSizeToolStripMenuItem.Image = this.MoveAndSizeEnabled ? Properties.Resources.MenuItemTick : null;
        }

        #endregion Constructor

        #region Properties

        public new Model.Workbook Book { get; private set; }

        public new Model.Worksheet Sheet { get; private set; }

        public TalmeVio.Model.PowerBI.DisplayObject DisplayObject { get; set; }

		protected override TalmeVio.Model.IFloatingObject FloatingObject
		{
			get { return this.DisplayObject; }
		}

        public override Guid Guid
        {
            get { return this.DisplayObject.Guid; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The as-casts give null for objects of the wrong type instead of throwing. Only a
        /// non-null display object gets the control's current bounds copied into it and is then
        /// loaded.
        /// </summary>
        public void SetObjects(object workbook, object worksheet, object dispObj)
        {
            this.Book = workbook as Model.Workbook;
            this.Sheet = worksheet as Model.Worksheet;
            this.DisplayObject = dispObj as TalmeVio.Model.PowerBI.DisplayObject;

            if (this.DisplayObject != null)
            {
                System.Drawing.RectangleF bounds = this.GetBounds();
                this.DisplayObject.Left = bounds.Left;
                this.DisplayObject.Top = bounds.Top;
                this.DisplayObject.Width = bounds.Width;
                this.DisplayObject.Height = bounds.Height;

                this.RefreshPowerBIObject();
            }
        }

        /// <summary>
        /// The base throws here, and Browser_DocumentCompleted reads this property, so any subclass
        /// that gets loaded must override it.
        /// </summary>
        protected virtual string HostUrl
        {
            get { throw new NotSupportedException(); }
        }
        
        protected virtual string EmbedUrl
        {
            get { throw new NotSupportedException(); }
        }

        protected virtual string LoadFunctionName
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// These default names are shared by the report and the tile; the host page must define
        /// functions with these names.
        /// </summary>
        protected virtual string ApplyFiltersFunctionName
        {
            get { return "applyFilters"; }
        }

        protected virtual string SetPageFunctionName
        {
            get { return "setPage"; }
        }

        protected virtual string RefreshFormulaType
        {
            get { throw new NotSupportedException(); }
        }

        protected virtual void RemoveObject()
        {
            throw new NotSupportedException();
        }

        protected virtual void Edit()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The setter reloads only when the value actually changes. Assigning the same token again
        /// does nothing, and assigning null stores it but skips navigation.
        /// </summary>
        public string AccessToken
        {
            get { return this._accessToken; }
            set
            {
                if (this.AccessToken != value)
                {
                    this._accessToken = value;

                    this.RefreshPowerBIObject();
                }
            }
        }

        /// <summary>
        /// Only starts navigation to the host page; the content is embedded later, in
        /// Browser_DocumentCompleted, after that page loads.
        /// </summary>
        public void RefreshPowerBIObject()
        {
            if (this.DisplayObject != null && this.AccessToken != null)
            {
                this.Browser.Navigate(this.HostUrl);
            }
        }

        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Keeps the move, range and resize handles above the browser, which would
                // otherwise cover them.
                this.MoveHandle.BringToFront();
                this.RangeHandle.BringToFront();
                this.ResizeHandle.BringToFront();

                if (this.DisplayObject != null && this.AccessToken != null)
                {
                    Uri hostUrl = new Uri(this.HostUrl);
                    // Runs the load script only for the HTTPS host page itself. Scheme, host and
                    // path must all match HostUrl, and the query string is ignored. Any other
                    // completed document is skipped.
                    if (e.Url.Scheme == Uri.UriSchemeHttps && e.Url.Scheme == hostUrl.Scheme && e.Url.Host == hostUrl.Host && e.Url.LocalPath == hostUrl.LocalPath)
                    {
                        var builder = new View.PowerBIBuilder(this.DisplayObject);

                        var filters = builder.GetFilters();
                        string jsonFilters = JsonConvert.SerializeObject(filters);

                        var embedOptions = builder.GetEmbedOptions();
                        string jsonEmbedOptions = JsonConvert.SerializeObject(embedOptions);

                        // The arguments are the embed URL, the token, the filters JSON and the
                        // options JSON, and the page's load function must take them in this order.
                        this.Browser.Document.InvokeScript(this.LoadFunctionName, new object[] { this.EmbedUrl, this.AccessToken, jsonFilters, jsonEmbedOptions});

                        // Registers the refresh formula after every successful load of the host
                        // page.
                        this.Book.SetRefreshFormula(this.RefreshFormulaType, this.DisplayObject);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports any failure to the user instead of letting it escape the browser event
                // handler.
                MessageBox.Show(ex);
            }
        }


        private void Document_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            this.Browser.ContextMenuStrip.Show(System.Windows.Forms.Cursor.Position);
            // Setting ReturnValue to false stops the browser's own menu, so only BrowserMenu
            // appears.
            e.ReturnValue = false;
        }

        /// <summary>
        /// Rebuilds the filters from the model and pushes them to the already-loaded page without
        /// reloading it. This needs Browser.Document, which exists only after a navigation.
        /// </summary>
        public void ApplyFilters()
        {
            var builder = new View.PowerBIBuilder((TalmeVio.Model.PowerBI.DisplayObject)this.FloatingObject);

            var filters = builder.GetFilters();

            string json = JsonConvert.SerializeObject(filters);

            this.Browser.Document.InvokeScript(this.ApplyFiltersFunctionName, new object[] { json });
        }

        /// <summary>
        /// Receives from the page a JSON array of filters, deserialises it and passes the filters
        /// to PowerBIController.OutputFilters, discarding the out value. Bad JSON or controller
        /// errors are shown in a message box.
        /// </summary>
        public void FiltersChanged(string json)
        {
            try
            {
                var filters = JsonConvert.DeserializeObject<Filter[]>(json);

                var controller = new TalmeVio.Excel.Controller.PowerBIController(this.Book, this.DisplayObject);
                controller.OutputFilters(filters, out _);
            }                        
            catch (Exception e)
            {   
                MessageBox.Show(e);
            }
        }

        /// <summary>
        /// Switches the embedded content's page through the page's own script function; this needs
        /// a loaded document.
        /// </summary>
        public void SetActivePage(string pageName)
        {
            this.Browser.Document.InvokeScript(this.SetPageFunctionName, new object[] { pageName });
        }

        /// <summary>
        /// Runs each time the context menu opens; subclasses override it to adjust menu items.
        /// </summary>
        protected virtual void BrowserMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// This event is fired when the user selects the copy option in the context menu.
        /// </summary>
        public event EventHandler PowerBICopy;

        protected void OnPowerBICopy()
        {
            if (this.PowerBICopy != null)
            {
                this.PowerBICopy(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns false if the user cancels or any step throws. Otherwise it removes the model
        /// object, deletes the shape and raises Deleted, in that order. Steps done before an
        /// exception are not undone.
        /// </summary>
        public bool Delete()
        {
            try
            {
                if (MessageBox.Show(TextResources.GetString("deletePowerBiCheck"), System.Windows.Forms.MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }

                this.RemoveObject();
                this.DeleteShape();
                this.OnDeleted();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e);
                return false;
            }
        }

        /// <summary>
        /// This event is fired when the object has been deleted.
        /// </summary>
        public event EventHandler Deleted;

        private void OnDeleted()
        {
            if (Deleted != null)
            {
                Deleted(this, EventArgs.Empty);
            }
        }

        private void moveSizeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.MoveAndSizeEnabled = !this.MoveAndSizeEnabled;
            this.SetToggleMoveSizeMenuItemImage();
        }

        private void editToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Edit();
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.RefreshPowerBIObject();
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Delete();
        }

        #endregion Methods

        #region Dispose

        /// <summary>
        /// Disposes the container that owns BrowserMenu before the base control cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion Dispose

        #region Windows Form Designer generated code

        /// <summary>
        /// The browser is created at 2000 by 2000 pixels and fills the control only when
        /// ApplicationInfo.Is32Bit is true; otherwise it keeps that fixed size and is clipped by
        /// the control. Script errors are suppressed.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Browser = new System.Windows.Forms.WebBrowser();
            this.BrowserMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.moveSizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BrowserMenu.SuspendLayout();
            this.SuspendLayout();

            this.Browser.ContextMenuStrip = this.BrowserMenu; //this replaces the standard web browser menu with our own
            this.Browser.Name = "Browser";
            this.Browser.Location = new System.Drawing.Point(0, 0);
            this.Browser.Size = new System.Drawing.Size(2000, 2000);
            this.Browser.Dock = ApplicationInfo.Is32Bit ? System.Windows.Forms.DockStyle.Fill : System.Windows.Forms.DockStyle.None;
            this.Browser.TabIndex = 0;
            this.Browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.Browser_DocumentCompleted);
            this.Browser.ScriptErrorsSuppressed = true;

            this.BrowserMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { 
                this.editToolStripMenuItem,
                this.refreshToolStripMenuItem,
                this.copyToolStripMenuItem,
                this.moveSizeToolStripMenuItem,
                this.toolStripSeparator1,
                this.deleteToolStripMenuItem});
            this.BrowserMenu.Name = "BrowserMenu";
            this.BrowserMenu.Size = new System.Drawing.Size(153, 98);
            this.BrowserMenu.Opening += new System.ComponentModel.CancelEventHandler(this.BrowserMenu_Opening);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.editToolStripMenuItem.Text = "&Edit";
            this.editToolStripMenuItem.Click += new System.EventHandler(this.editToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.refreshToolStripMenuItem.Text = "&Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.copyToolStripMenuItem.Text = "&Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.deleteToolStripMenuItem.Text = "&Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // moveSizeToolStripMenuItem
            // 
            this.moveSizeToolStripMenuItem.Name = "moveSizeToolStripMenuItem";
            this.moveSizeToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.moveSizeToolStripMenuItem.Text = "&Move/Size";
            this.moveSizeToolStripMenuItem.Click += new System.EventHandler(this.moveSizeToolStripMenuItem_Click);

            // 
            // ExcelPowerBIDisplayObject
            // 
            this.Controls.Add(this.Browser);
            this.Name = "ExcelPowerBIDisplayObject";
            this.MinimumSize = new System.Drawing.Size(32, 32);
            this.BrowserMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion Windows Form Designer generated code

        #region IExcelResizeableControl dispatch interface

        /// <summary>
        /// These explicit implementations forward to the inherited Control members, so COM dispatch
        /// can move, size and rename the control.
        /// </summary>
        int IExcelResizeableControl.Top
        {
            get => this.Top;
            set => this.Top = value;
        }

        int IExcelResizeableControl.Left
        {
            get => this.Left;
            set => this.Left = value;
        }

        int IExcelResizeableControl.Height
        {
            get => this.Height;
            set => this.Height = value;
        }

        int IExcelResizeableControl.Width
        {
            get => this.Width;
            set => this.Width = value;
        }

        string IExcelResizeableControl.Name
        {
            get => this.Name;
            set => this.Name = value;
        }

        #endregion IExcelResizeableControl dispatch interface

        #region IExcelUserControl dispatch interface

        /// <summary>
        /// These forward Invalidate, Update and the mouse events to the control so COM callers can
        /// use them.
        /// </summary>
        void IExcelUserControl.Invalidate() => this.Invalidate();
        void IExcelUserControl.Update() => this.Update();

        event MouseEventHandler IExcelUserControlEvents.MouseClick
        {
            add => this.MouseClick += value;
            remove => this.MouseClick -= value;
        }

        event MouseEventHandler IExcelUserControlEvents.MouseDoubleClick
        {
            add => this.MouseDoubleClick += value;
            remove => this.MouseDoubleClick -= value;
        }

        #endregion IExcelUserControl dispatch interface

        #region Fields

        protected System.Windows.Forms.WebBrowser Browser;
        protected System.Windows.Forms.ContextMenuStrip BrowserMenu;
        protected System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        protected System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        protected System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        protected System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        protected System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        protected System.Windows.Forms.ToolStripMenuItem moveSizeToolStripMenuItem;
        private System.ComponentModel.IContainer components = null;

        #endregion Fields
    }

    /// <summary>
    /// WebBrowser.ObjectForScripting requires a COM-visible object, so this small class exposes
    /// just the one callback that page script may call.
    /// </summary>
    [ComVisible(true)]
    public class ScriptRelay
    {
        private ExcelPowerBIDisplayObject _obj;

        public ScriptRelay(ExcelPowerBIDisplayObject obj)
        {
            this._obj = obj;
        }

        /// <summary>
        /// Forwards to the display object's FiltersChanged. Because _obj is typed as
        /// ExcelPowerBIDisplayObject, the base method runs even for an ExcelPowerBIReport.
        /// </summary>
        public void FiltersChanged(string json)
        {
            this._obj.FiltersChanged(json);
        }
    }
}
