/*
 * A user control that lists the member selections of one hierarchy in a list box filling it.
 * InitDimension stores the workbook set, workbook, connection, report, hierarchy and measure
 * groups, then rebuilds the list through UpdateProperties. Clear drops only the hierarchy and
 * empties the list, so a later UpdateProperties leaves it empty until InitDimension runs again.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Shows the member selections of one hierarchy of a report. The Show/Hide/Allow flags are set
    /// by the hosting form's designer and decide which parts of the editor it offers.
    /// </summary>
    public class DimensionControl : UserControl
    {
        /// <summary>
        /// IntegralHeight is off so the list box takes the exact docked height instead of shrinking
        /// it to whole rows.
        /// </summary>
        private readonly ListBox _selections = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        public DimensionControl()
        {
            Controls.Add(_selections);
        }

        public WorkbookSet WorkbookSet { get; private set; }
        public Workbook Workbook { get; private set; }
        public Connection Connection { get; private set; }
        public Report Report { get; private set; }
        public Dimension Dimension { get; private set; }
        public string[] VisibleMeasureGroups { get; private set; }
        public TalmeVio.Model.DimensionSlicer ExcludedSlicer { get; set; }

        public bool AllowKpiCharts { get; set; }
        public bool AllowMicroCharts { get; set; }
        public bool GroupPropertiesByName { get; set; }
        public bool HideExcelRangeSelection { get; set; }
        public bool HideSlicerSelection { get; set; }
        public bool HideTabs { get; set; }
        public bool IsHosted { get; set; }
        public bool MemberSelectionsOnly { get; set; }
        public bool SearchToolbarOnly { get; set; }
        public bool ShowAdvancedTab { get; set; }
        public bool ShowDisplayTab { get; set; }
        public bool ShowKpis { get; set; }
        public bool ShowMeasureNumberFormatting { get; set; }
        public bool ShowZoomButton { get; set; }
        public bool SingleMembersOnly { get; set; }

        /// <summary>Raised when the member selections of the shown hierarchy change.</summary>
        public event EventHandler SelectionsChanged;

        /// <summary>
        /// Each argument is stored as given, and visibleMeasureGroups stays null when omitted. The
        /// list is refilled last, after Dimension holds the new hierarchy that UpdateProperties
        /// reads.
        /// </summary>
        public void InitDimension(WorkbookSet workbookSet, Workbook workbook, Connection connection, Dimension dimension, Report report, string[] visibleMeasureGroups = null)
        {
            WorkbookSet = workbookSet;
            Workbook = workbook;
            Connection = connection;
            Dimension = dimension;
            Report = report;
            VisibleMeasureGroups = visibleMeasureGroups;
            UpdateProperties();
        }

        /// <summary>Re-reads the shown hierarchy's selections.</summary>
        public void UpdateProperties()
        {
            // Clearing first makes every call a full rebuild, so repeated calls never duplicate
            // entries; with no hierarchy the list just stays empty.
            _selections.Items.Clear();
            if (Dimension == null)
                return;
            foreach (MemberSelection selection in Dimension.MemberSelections)
            {
                // The MemberSelection objects themselves are added, so the list box shows each
                // one's ToString text.
                _selections.Items.Add(selection);
            }
        }

        /// <summary>
        /// Only Dimension is reset; the workbook, connection and report references stay until the
        /// next InitDimension.
        /// </summary>
        public void Clear()
        {
            Dimension = null;
            _selections.Items.Clear();
        }

        protected virtual void OnSelectionsChanged()
        {
            SelectionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
