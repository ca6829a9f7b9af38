/*
 * Binds the toolbar to one grid's report and writeback options, then turns button clicks into
 * changes on that report. Setting Grid passes its Report and WritebackOptions to their setters,
 * and the Report setter syncs the toggle buttons and refills the favourites and connections menus.
 * Click handlers change Report, rebuild it through WorkbookSet.DataEngine where needed, and raise
 * ReportUpdated, NewReport or ColumnNonEmptyChanged for the host. WorkbookSet must be assigned
 * before a non-null Grid or Report, because the Report setter reads it while filling the
 * favourites menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Xml.Serialization;
using TalmeVio.View.DataView;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public partial class ReportToolbar : BaseToolStrip
    {
        #region Constructors
        public ReportToolbar()
        {
            InitializeComponent();
        }
        #endregion

        #region Variables
        private TalmeVio.Model.Grid m_oGrid = null;
        private TalmeVio.Data.ReportDefinition.Report m_oReport = null;
        private WritebackOptions _writebackOptions;
        #endregion

        #region Methods
        private void mnuConnections_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Only items added by UpdateConnections carry a Connection in Tag, so any other item
            // is ignored.
            if (e.ClickedItem.Tag is Connection)
            {
                var clickedConnection = e.ClickedItem.Tag as Connection;
                // The report is rebuilt against the chosen connection before listeners are told,
                // so they see data from the new source.
                Report.Connection = clickedConnection;
                WorkbookSet.DataEngine.RebuildReport(Report);
                OnReportUpdated();
            }
        }
        private void butToggleSetFunctionLink_Click(object sender, EventArgs e)
        {
            if (Report != null)
            {
                // CheckOnClick flips Checked before Click fires, so Checked is already the new
                // state: checked means Cross, unchecked means Standalone, on every axis.
                var mode = butToggleSetFunctionLink.Checked ? AxisSetCombinationModes.Cross : AxisSetCombinationModes.Standalone;
                Report.Axes.ForEach(ax => ax.SetCombinationMode = mode);
            }
        }
        private void butRemoveEmptyColumns_Click(object sender, EventArgs e)
        {
            if (Report != null)
            {
                // Checked here is the post-click state. Only the column toggle raises an event;
                // the rows toggle below just sets the flag.
                Report.Axes[Axes.Columns].NonEmpty = butRemoveEmptyColumns.Checked;
                OnColumnNonEmptyChanged();
            }
        }
        private void butRemoveEmptyRows_Click(object sender, EventArgs e)
        {
            if (Report != null)
            {
                Report.Axes[Axes.Rows].NonEmpty = butRemoveEmptyRows.Checked;
            }
        }
        private void butClearDrills_Click(object sender, EventArgs e)
        {
            Report.ClearDrills();
        }
        private void butWriteable_Click(object sender, EventArgs e)
        {
            if (WritebackOptions != null)
            {
                // WritebackOptions is null until a grid supplies it. Until then the toggle changes
                // only the button's own look.
                WritebackOptions.AllowWriteback = butWriteable.Checked;
            }
        }
        public void UpdateConnections()
        {
            // Clearing first lets repeated calls rebuild the list without duplicates. If Report or
            // WorkbookSet is null, the menu stays empty.
            mnuConnections.DropDownItems.Clear();
            if (Report != null && WorkbookSet != null)
            {
                foreach (var oConnection in WorkbookSet.GetWorkbook().Connections)
                {
                    // The Connection is kept in Tag so mnuConnections_DropDownItemClicked can read
                    // it back. The button's text becomes the caption of the report's current
                    // connection; if none matches, the previous text stays.
                    var item = mnuConnections.DropDownItems.Add(PrepareCaptionForDisplay(ObjectDescriptionHelper.GetConnectionCaption(oConnection, true, true)));
                    item.Tag = oConnection;
                    if (oConnection == Report.Connection && oConnection.Id == Report.Connection.Id)
                    {
                        mnuConnections.Text = item.Text;
                    }
                }
            }
        }
        public void UpdateFavorites()
        {
            // Rebuilt from scratch on every call; runs whenever a non-null Report is set and after
            // a favourite is added.
            mnuFavs.DropDownItems.Clear();
            if (Report != null)
            {
                //add in items for the connection
                List<PublishedFile> oFavs;
                // Favourites are grouped by connection key, so only those saved for the report's
                // connection appear. Other PublishedFile kinds in the list are skipped by OfType.
                if (WorkbookSet.UserSettings.Favourites.TryGetValue(Report.Connection.GetConnectionKey(), out oFavs))
                {
                    foreach (var fav in oFavs.OfType<PublishedGrid>())
                    {
                        var item = mnuFavs.DropDownItems.Add(PrepareCaptionForDisplay(fav.PublicationInfo.Name));
                        item.Tag = fav;
                    }
                }
            }
            // The web entry is added even with no report. Its Tag is the string "WEB", which
            // mnuFavs_DropDownItemClicked compares against. The separator appears only when
            // favourites sit above it.
            if (WorkbookSet.LicenseCheck.CanPublish)
            {
                if (mnuFavs.DropDownItems.Count > 0)
                {
                    mnuFavs.DropDownItems.Add(new ToolStripSeparator());
                }
                var item = mnuFavs.DropDownItems.Add(TextResources.GetString("mnuWebFavs"));
                item.Tag = "WEB";
            }
        }
        #endregion

        #region Properties
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public WorkbookSet WorkbookSet { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TalmeVio.Model.Grid Grid
        {
            get { return m_oGrid; }
            set
            {
                // Assigning null clears only the grid; Report and WritebackOptions keep their
                // previous values.
                m_oGrid = value;
                if (m_oGrid != null)
                {
                    Report = m_oGrid.Report;
                    WritebackOptions = m_oGrid.WritebackOptions;
                }
            }
        }

        public void DisableSaveAndOpenReport() {

            mnuSaveReport.Enabled = false;
            mnuOpenReport.Enabled = false;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TalmeVio.Data.ReportDefinition.Report Report
        {
            get { return m_oReport; }
            set
            {
                // When value is null, the field is cleared but the buttons and menus keep their
                // old state.
                m_oReport = value;

                if (value != null)
                {
                    butRemoveEmptyColumns.Checked = m_oReport.Axes[Axes.Columns].NonEmpty;
                    butRemoveEmptyRows.Checked = m_oReport.Axes[Axes.Rows].NonEmpty;
                    // Only the Rows axis is read to set the toggle, although the toggle's click
                    // handler writes the mode to all axes.
                    butToggleSetFunctionLink.Checked = Report.Axes[Axes.Rows].SetCombinationMode == AxisSetCombinationModes.Cross;
                    UpdateFavorites();
                    UpdateConnections();
                }
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public WritebackOptions WritebackOptions
        {
            get { return _writebackOptions; }
            // The setter is private and is reached only through the Grid setter, which also syncs
            // the writeable button.
            private set
            {
                _writebackOptions = value;

                if (_writebackOptions != null)
                {
                    butWriteable.Checked = _writebackOptions.AllowWriteback;
                }
            }
        }

        public bool ShowClearDrills { get { return butClearDrills.Visible; } set { butClearDrills.Visible = value; } }

        public bool ShowWriteable { get { return butWriteable.Visible; } set { butWriteable.Visible = value; } }

        public bool ShowEmptyColumns { get { return butRemoveEmptyColumns.Visible; } set { butRemoveEmptyColumns.Visible = value; } }

        public bool ShowEmptyRows { get { return butRemoveEmptyRows.Visible; } set { butRemoveEmptyRows.Visible = value; } }

        public bool ShowFavourites
        {
            get { return mnuAddFavorite.Visible; }
            set
            {
                mnuAddFavorite.Visible = value;
                mnuFavs.Visible = value;
                // toolStripSeparator1 sits between Save and Add Favourite, so it is hidden along
                // with the favourite controls.
                toolStripSeparator1.Visible = value;
            }
        }

        #region Save & Load from XML
        private PublishedGrid CreatePublishedGridFile(TalmeVio.Model.Grid oGrid, string strName)
        {
            // Builds a standalone file for saving or publishing: the grid is cloned against the
            // workbook's data engine, and the session calculations for the live grid's connection
            // are attached.
            PublishedGrid pgFile = new PublishedGrid();

            var workbook = WorkbookSet.GetWorkbook();
            pgFile.Grid = oGrid.Clone(WorkbookSet.DataEngine, workbook);
            workbook.UpdateConnection(pgFile.Grid.Report);
            pgFile.Calculations = WorkbookSet.GetWorkbook().SessionCalculations[Grid.Report.Connection];
            pgFile.PublicationInfo = new PublishInfo();
            pgFile.PublicationInfo.Name = strName;
            // Stamps the local current time and the Windows account name of the running process.
            pgFile.PublicationInfo.DatePublished = System.DateTime.Now;
            pgFile.PublicationInfo.PublishedBy = WindowsIdentity.GetCurrent().Name;

            return pgFile;
        }

        private void mnuAddFavorite_Click(object sender, EventArgs e)
        {
            if (Grid == null)
                return;

            DialogResult res;
            string strName;
            // The name is read before the dialog is disposed at the end of the using block.
            using (var prompt = new PromptTextWithWebOption(TextResources.GetString("AddFavoriteReport")))
            {

                res = prompt.ShowDialog();
                strName = prompt.Result;
            }

            // OK saves a local favourite, Retry falls through to the publish dialog below the
            // switch, and any other result cancels.
            switch (res)
            {
                case DialogResult.OK:
                    if (String.IsNullOrEmpty(strName))
                        return;

                    PublishedGrid pgGrid = CreatePublishedGridFile(Grid, strName);

                    // An existing favourite is replaced only after confirmation: the old one is
                    // deleted, then the new one is added.
                    if (WorkbookSet.UserSettings.FavouriteExists(pgGrid))
                    {
                        // get user to confirm overwrite?
                        DialogResult dr = MessageBox.Show(TextResources.GetString("publishGridOverwrite"), TextResources.GetString("TalmeVio"), MessageBoxButtons.OKCancel);
                        if (dr != DialogResult.OK)
                            return;

                        WorkbookSet.UserSettings.DeleteFavourite(pgGrid.Grid.Report, pgGrid.PublicationInfo.Name);
                    }

                    WorkbookSet.UserSettings.AddFavourite(pgGrid);
                    // Refreshes the drop-down so the new favourite shows at once.
                    UpdateFavorites();
                    return;
                case DialogResult.Retry:
                    break;
                default:
                    return;
            }

            using (var pf = new PublishFile(WorkbookSet, CreatePublishedGridFile(Grid, strName)))
            {
                pf.ShowDialog();
            }
        }

        private bool GridHasSlicerSelections(TalmeVio.Model.Grid grid)
        {
            var workbook = WorkbookSet.GetWorkbook();
            // A grid counts as slicer-driven if any report link targeting its Guid has a dimension
            // slicer as its source.
            return workbook.ReportLinks.Where(link => link.DestinationID == grid.Guid).Any(link => IsSlicerDriving(link, workbook));
        }

        private bool IsSlicerDriving(ReportObjectLink link, TalmeVio.Excel.Model.Workbook workbook)
        {
            return workbook.FindDimensionSlicer(link.SourceID) != null;
        }

        private void mnuSaveReport_Click(object sender, EventArgs e)
        {
            saveFileDialog1.Reset();
            saveFileDialog1.Filter = "TalmeVio Grid|*.xl3grid";

            // Only an explicit Cancel on the warning aborts the save.
            if (GridHasSlicerSelections(Grid))
            {
                var dr = MessageBox.Show(TextResources.GetString("publishGridHasSlicerSelections"), MessageBoxButtons.OKCancel);
                if (dr == DialogResult.Cancel)
                    return;
            }
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // The favourite name comes from the file name, so "Sales.xl3grid" is saved as
                // "Sales".
                var strName = Path.GetFileNameWithoutExtension(saveFileDialog1.FileName);
                var pgFile = CreatePublishedGridFile(Grid, strName);

                pgFile.SaveXml(saveFileDialog1.FileName);
            }
        }

        private void mnuOpenReport_Click(object sender, EventArgs e)
        {
            openFileDialog1.Reset();
            // Two formats are accepted. The extension test below lowercases the path, so "Q1.XL3R"
            // becomes "q1.xl3r" and takes the V5 branch.
            openFileDialog1.Filter = "TalmeVio Grid|*.xl3grid|TalmeVio V5 Files|*.XL3R";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                var oStr = openFileDialog1.FileName;
                try
                {
                    var wb = WorkbookSet.GetWorkbook();
                    if (oStr.ToLower().EndsWith("xl3r"))
                    {
                        // The V5 report is loaded straight into the current Report, and the fixups
                        // run while the reader scope is still open.
                        using (var unknownReader = new UnknownElementReader(wb.ReadCustomXml))
                        {
                            Report.LoadXml(oStr);
                            wb.ExecuteV5Fixups();
                        }
                        WorkbookSet.DataEngine.RebuildReport(Report);

                        OnReportUpdated();
                    }
                    else if (oStr.ToLower().EndsWith("xl3grid"))
                    {

                        // A grid file is deserialised into a PublishedGrid and handed to
                        // LoadReport, which copies only its report XML into the current report.
                        var oNewFile = new PublishedGrid();
                        using (var unknownReader = new UnknownElementReader(wb.ReadCustomXml))
                        {
                            oNewFile.LoadXml(oStr);
                        }

                        LoadReport(oNewFile);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading, fixups or rebuilding is shown to the user rather
                    // than passed to the caller.
                    MessageBox.Show(TextResources.GetString("repCouldNotBeLoaded"), ex);
                }

            }
        }
        #endregion

        #endregion

        #region Events
        public event EventHandler ColumnNonEmptyChanged;
        private void OnColumnNonEmptyChanged()
        {
            // Raised only from the empty-columns toggle.
            if (ColumnNonEmptyChanged != null)
                ColumnNonEmptyChanged(this, new EventArgs());
        }
        public event EventHandler NewReport;
        private void OnNewReport()
        {
            // Raised only by CreateNewReport.
            if (NewReport != null)
                NewReport(this, new EventArgs());
        }
        public event EventHandler ReportUpdated;
        private void OnReportUpdated()
        {
            // Raised after a connection change, a file open, or a favourite or repository load.
            if (ReportUpdated != null)
            {
                ReportUpdated(this, new EventArgs());
            }
        }
        #endregion

        /// <summary>Loads a published grid (a favourite, or one from the web repository) into the current report.</summary>
        private void LoadReport(PublishedGrid file)
        {
            var workbook = WorkbookSet.GetWorkbook();
            // The loaded report goes through workbook.UpdateConnection before its XML is copied,
            // so the copy carries the connection set by that call.
            workbook.UpdateConnection(file.Grid.Report);
            using (new UnknownElementReader(workbook.ReadCustomXml))
            {
                // Only the XML is replaced and the same Report instance is kept. The Report setter
                // does not run, so the toggle buttons and menus are not resynced here.
                Report.Xml = file.Grid.Report.Xml;
            }
            WorkbookSet.DataEngine.RebuildReport(Report);
            OnReportUpdated();
        }

        /// <summary>Replaces the current report by an empty one on the connection.</summary>
        private void CreateNewReport(Connection connection)
        {
            // A fresh report is built for the connection and only its XML is copied in. Unlike
            // LoadReport, no rebuild is run here; NewReport listeners are notified instead.
            Report.Xml = WorkbookSet.DataEngine.BuildReport(connection, false).Xml;
            OnNewReport();
        }

        private void mnuFavs_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Favourite items carry a PublishedGrid Tag and the web entry carries "WEB". The
            // separator has no Tag, so clicking it does nothing.
            if (e.ClickedItem.Tag is PublishedGrid favourite)
            {
                LoadReport(favourite);
            }
            else if ("WEB".Equals(e.ClickedItem.Tag))
            {
                using (var dlg = new RepositoryBrowserDialog(FileFormats.Grid))
                {
                    dlg.InitDefaults(WorkbookSet);
                    // The containing form is passed as the dialog's owner.
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        var file = new PublishedGrid();
                        using (new UnknownElementReader(WorkbookSet.GetWorkbook().ReadCustomXml))
                        {
                            file.Xml = dlg.FileXml;
                        }
                        LoadReport(file);
                    }
                }
            }
        }

        private void mnuNewReport_Click(object sender, EventArgs e)
        {
            CreateNewReport(Report.Connection);
        }

        public string EmptyColumnTooltip
        {
            // The property is write-only; it only sets the tooltip of the empty-columns button.
            set { butRemoveEmptyColumns.ToolTipText = value; }
        }

    }
}
