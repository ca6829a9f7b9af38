/*
 * Specialises the Power BI display object for reports. It supplies the report host page, the load
 * function name and the refresh-formula key, and it takes the embed URL from the Report model.
 * Removal takes the report out of the sheet's PowerBIReports and clears its refresh formula, while
 * editing opens a report picker and reloads when that dialog returns true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.PowerBI.Json;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms.Design;

using TextResources = TalmeVio.Resources.TextResources;
using System.Drawing.Design;
using System.Security.Policy;
using System.Collections.Generic;
using Filter = TalmeVio.Model.PowerBI.Json.Filter;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    [Guid("403444DA-CC86-40E8-9546-CF2104854862")]
    [ProgId("TalmeVio.ExcelPowerBIReport")]
    [ComDefaultInterface(typeof(IExcelPowerBIReport))]
    [ComSourceInterfaces(typeof(IExcelPowerBIReportEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ExcelResizeableControlAttribute(DefaultSize = "500, 300")]
    [SuppressMessage("StyleCop.CSharp.AccessibilityRules", "SA1303:ConstFieldNamesMustBeginWithUpperCaseLetter", Justification = "Prefery _ to m_ for private members.")]
    public class ExcelPowerBIReport : ExcelPowerBIDisplayObject, IExcelPowerBIReport, ViewModel.Interfaces.IPowerBIReport
    {
        #region Properties

        /// <summary>
        /// Reads and writes the shared DisplayObject, so the base loading code sees the same
        /// object. It returns null when the stored object is not a Report.
        /// </summary>
        public Report Report
        {
            get { return this.DisplayObject as Report; }
            set { this.DisplayObject = value; }
        }
        #endregion // Properties

        #region Methods

        protected override string HostUrl
        {
            get { return "https://www.powerbi-host.example/html/PowerBIReportHost.html"; }
        }

        protected override string EmbedUrl
        {
            // Read only during loading, which runs only while DisplayObject is non-null.
            get { return this.Report.EmbedUrl; }
        }

        protected override string LoadFunctionName
        {
            get { return "loadPowerBIReport"; }
        }

        protected override string RefreshFormulaType
        {
            // The same key goes to SetRefreshFormula during loading and to ClearRefreshFormula
            // during removal, so both refer to the same formula entry.
            get { return "powerbireport"; }
        }

        /// <summary>
        /// Called by the base Delete after confirmation and before the shape is deleted.
        /// </summary>
        protected override void RemoveObject()
        {
            this.Sheet.PowerBIReports.Remove(this.Report);
            this.Book.ClearRefreshFormula(this.RefreshFormulaType, Report);
        }
        
        /// <summary>
        /// GetValueOrDefault treats a null dialog result as false, so the report reloads only when
        /// the picker returns true.
        /// </summary>
        protected override void Edit()
        {
            if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.PowerBI.IReportPicker>(delegate (ViewModel.Forms.PowerBI.IReportPicker f)
            {
                f.AccessToken = this.AccessToken;
                f.SetReport(this.Report);
            }).GetValueOrDefault())
            {
                this.RefreshPowerBIObject();
            }

        }

        /// <summary>
        /// This hides the base method rather than overriding it, so the ScriptRelay callback still
        /// reaches the base version.
        /// </summary>
        public new void FiltersChanged(string json)
        {
            var filters = JsonConvert.DeserializeObject<Filter[]>(json);
        }


        #endregion Methods

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ExcelPowerBIReport()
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
