/*
 * Specialises the Power BI display object for dashboard tiles. It supplies the tile host page, the
 * load function name and the refresh-formula key, and it takes the embed URL from the Tile model.
 * Removal takes the tile out of the sheet's PowerBITiles and clears its refresh formula. Editing
 * opens a tile picker, but the Edit menu item is disabled each time the context menu opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms.Design;

using TextResources = TalmeVio.Resources.TextResources;
using System.Drawing.Design;
using System.ComponentModel;
using System.Security.Policy;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    [Guid("21618C35-7B59-45E4-8F37-0E10AD4B46A4")]
    [ProgId("TalmeVio.ExcelPowerBITile")]
    [ComDefaultInterface(typeof(IExcelPowerBITile))]
    [ComSourceInterfaces(typeof(IExcelPowerBITileEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ExcelResizeableControlAttribute(DefaultSize = "500, 300")]
    [SuppressMessage("StyleCop.CSharp.AccessibilityRules", "SA1303:ConstFieldNamesMustBeginWithUpperCaseLetter", Justification = "Prefer _ to m_ for private members.")]
    public class ExcelPowerBITile : ExcelPowerBIDisplayObject, IExcelPowerBITile, ViewModel.Interfaces.IPowerBITile
    {
        #region Properties

        /// <summary>
        /// Reads and writes the shared DisplayObject, so the base loading code sees the same
        /// object. It returns null when the stored object is not a Tile.
        /// </summary>
        public Tile Tile
        {
            get { return this.DisplayObject as Tile; }
            set { this.DisplayObject = value; }
        }
        #endregion // Properties

        #region Methods

        protected override string HostUrl
        {
            get { return "https://www.powerbi-host.example/html/PowerBITileHost.html"; }
        }

        protected override string EmbedUrl
        {
            // Read only during loading, which runs only while DisplayObject is non-null.
            get { return this.Tile.EmbedUrl; }
        }

        protected override string LoadFunctionName
        {
            get { return "loadPowerBITile"; }
        }

        protected override string RefreshFormulaType
        {
            // The same key goes to SetRefreshFormula during loading and to ClearRefreshFormula
            // during removal, so both refer to the same formula entry.
            get { return "powerbitile"; }
        }

        /// <summary>
        /// Called by the base Delete after confirmation and before the shape is deleted.
        /// </summary>
        protected override void RemoveObject()
        {
            this.Sheet.PowerBITiles.Remove(this.Tile);
            this.Book.ClearRefreshFormula(this.RefreshFormulaType, Tile);
        }

        /// <summary>
        /// A null dialog result counts as false, so the tile reloads only when the picker returns
        /// true.
        /// </summary>
        protected override void Edit()
        {
            if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.PowerBI.IDashboardTilePicker>(delegate (ViewModel.Forms.PowerBI.IDashboardTilePicker f)
            {
                f.AccessToken = this.AccessToken;
                f.SetTile(this.Tile);
            }).GetValueOrDefault())
            {
                this.RefreshPowerBIObject();
            }

        }

        /// <summary>
        /// The base hook runs first, and then Edit is disabled every time the menu opens. The menu
        /// therefore never reaches this class's Edit.
        /// </summary>
        protected override void BrowserMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            base.BrowserMenu_Opening(sender, e);
            this.editToolStripMenuItem.Enabled = false;
        }

        #endregion Methods

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ExcelPowerBITile()
        {
        }

        #endregion Constructor

        #region IExcelResizeableControl dispatch interface

        /// <summary>
        /// Re-implemented at this level so COM dispatch on this class maps these interface members
        /// to the control's own properties.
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
        /// Forwards Invalidate, Update and the mouse events to the control for COM callers of this
        /// class.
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
    }
}
