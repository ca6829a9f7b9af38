/*
 * Embeds a Power BI dashboard in an Excel sheet as a COM-visible control. It works by filling in
 * the dashboard-specific hooks of ExcelPowerBIDisplayObject: the host page, the embed URL taken
 * from the dashboard, the script function to call, and the key used for the workbook's refresh
 * formula. Removal drops the dashboard from the sheet and clears its refresh formula. Editing
 * opens a dashboard picker and re-renders only if the dialog returns true, and the context menu's
 * edit item is switched off.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Forms.PowerBI;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Excel Power BI Dashboard
    /// </summary>
    [Guid("89796763-C35D-4ABC-9545-2DA7E72B4420")]
    [ProgId("TalmeVio.ExcelPowerBIDashboard")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IExcelPowerBIDashboard))]
    [ComSourceInterfaces(typeof(IExcelPowerBIDashboardEvents))]
    [ComVisible(true)]
    [ExcelResizeableControl(DefaultSize = "500, 300")]
    public class ExcelPowerBIDashboard : ExcelPowerBIDisplayObject, IExcelPowerBIDashboard, ViewModel.Interfaces.IPowerBIDashboard
    {
        public Dashboard Dashboard
        {
            // Returns null when DisplayObject holds something other than a Dashboard, so EmbedUrl
            // needs a Dashboard to have been set first.
            get { return DisplayObject as Dashboard; }
            set { DisplayObject = value; }
        }

        protected override string HostUrl
        {
            get { return "https://dashboards.example/html/PowerBIDashboardHost.html"; }
        }

        protected override string EmbedUrl
        {
            get { return Dashboard.EmbedUrl; }
        }

        protected override string LoadFunctionName
        {
            get { return "loadPowerBIDashboard"; }
        }

        protected override string RefreshFormulaType
        {
            get { return "powerbiDashboard"; }
        }

        protected override void RemoveObject()
        {
            // Both steps use the same Dashboard instance, and the formula is cleared under the
            // same RefreshFormulaType key that refreshes were registered with.
            Sheet.PowerBIDashboards.Remove(Dashboard);
            Book.ClearRefreshFormula(RefreshFormulaType, Dashboard);
        }

        protected override void Edit()
        {
            // The lambda hands the picker the current access token and dashboard; because of the
            // comparison to true, any other dialog result leaves the control as it was.
            if (FormExtensions.ShowDialog<IDashboardPicker>(f =>
                {
                    f.AccessToken = AccessToken;
                    f.SetDashboard(Dashboard);

                }) == true)
            {
                RefreshPowerBIObject();
            }
        }

        /// <summary>
        ///  Occurs before the browser menu is opened
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">Cancellation Event Args</param>
        protected override void BrowserMenu_Opening(object sender, CancelEventArgs e)
        {
            // The base handler runs first, so this assignment overrides whatever enabled state it
            // gave the edit item.
            base.BrowserMenu_Opening(sender, e);

            // Disable the edit option on the dashboard
            editToolStripMenuItem.Enabled = false;
        }
    }
}
