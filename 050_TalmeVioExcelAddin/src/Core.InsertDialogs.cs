/*
 * Opens the add-in's insert, edit and information dialogs and turns their results into workbook
 * changes such as member formulas, links and new grids. Most entry points first resolve a usable
 * connection through CheckHasConnection, then pick the Vue dialog or the WinForms dialog depending
 * on UseVueUI. Vue dialogs go through FormExtensions.ShowDialog: one callback feeds the dialog and
 * another copies its results into locals, which are applied only when the dialog returns true.
 * Grid insertion builds a report, adds it to the sheet, then refreshes reports, ribbons and task
 * panes in a fixed order. Workbook open and close hooks share one list of workbook hash codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View.Formulae;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Model.Extensions;
using Connection = TalmeVio.Data.Connection;
using DatabaseCapabilities = TalmeVio.Model.DatabaseCapabilities;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Range = TalmeVio.Excel.Model.Range;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using ConnectionType = TalmeVio.Data.ConnectionType;
using Viewport = TalmeVio.Model.Viewport;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using IDbConnection = System.Data.IDbConnection;
namespace TalmeVio.Excel.Addin
{
    public partial class Core
    {
        /// <summary>
        /// Hash codes of Excel workbooks whose open handling has already run, so
        /// RemoveAllUserControls runs only once per workbook until OnWorkbookClose removes its
        /// code. OnWorkbookOpen uses the list without a null check, so it must be created before
        /// the first open event.
        /// </summary>
        List<int> _workbooksOpenFired;


        /// <summary>
        /// Builds name/value rows for the about box: Excel version, build, path and OS, then a
        /// header row with an empty value for each add-in section, followed by one row per add-in.
        /// </summary>
        private List<Tuple<string, string>> GetExcelDetails()
        {
            var details = new List<Tuple<string, string>>();
            details.Add(new Tuple<string, string>("Excel Version", Application.Version));
            details.Add(new Tuple<string, string>("Excel Build", Application.Build.ToString()));
            details.Add(new Tuple<string, string>("Path", Application.Path));
            details.Add(new Tuple<string, string>("OS", Application.OperatingSystem));
            details.Add(new Tuple<string, string>("Addins:", ""));
            foreach (AddIn addin in Application.AddIns)
            {
                // Each add-in is read on its own inside try, so an add-in that throws while being
                // read is left out and the rest are still listed.
                try
                {
                    details.Add(new Tuple<string, string>(addin.Name, addin.Installed.ToString()));
                }
                catch
                {
                }
            }

            details.Add(new Tuple<string, string>("Com Addins:", ""));
            // COM add-ins are read through dynamic, so Description and Connect are resolved at run
            // time; a failure there is also skipped per add-in.
            foreach (dynamic addin in Application.COMAddIns)
            {
                try
                {
                    details.Add(new Tuple<string, string>(addin.Description, addin.Connect.ToString()));
                }
                catch
                {
                }
            }
            return details;
        }


        public void ShowAboutBox()
        {
            FormExtensions.ShowDialog<IAboutBox>(f => 
            {
                f.SetContext(WorkbookSet.LicenseCheck.IsValid,
                         WorkbookSet.LicenseCheck.IsEvaulation,
                         WorkbookSet.LicenseCheck.IsWhiteLabel,
                         WorkbookSet.LicenseCheck.WhiteLabelType,
                         WorkbookSet.LicenseCheck.GetDetails(),
                         GetExcelDetails());
            }, null);
        }

        /// <summary>
        /// Returns without showing anything when CheckHasConnection yields null, for example when
        /// the user cancels the connection dialog.
        /// </summary>
        public void ShowInsertMemberLookup()
        {
            if (CheckHasConnection(false) != null)
            {
                if (UseVueUI)
                {
                    ShowVueInsertMemberLookup();
                    return;
                }

                using (InsertMemberLookup Form = new InsertMemberLookup())
                {
                    Form.InitInsertMemberLookup(WorkbookSet, WorkbookSet.GetWorkbook());
                    if (Form.ShowDialog() == DialogResult.OK)
                    {
                        // The WinForms dialog writes to the workbook only through ApplyChanges,
                        // and only after OK.
                        Form.ApplyChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the dialog itself returns true; a cancelled or null dialog result
        /// gives false and nothing is written.
        /// </summary>
        public bool ShowVueInsertMemberLookup()
        {
            // First work out if we have a connection and/or dimension for the selected cell

            var book = WorkbookSet.GetWorkbook();
            Range point = WorkbookSet.ActiveCell;
            var Method = default(TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes);
            // Starting connection id is the first workbook connection's Id, or 1 when the workbook
            // has none; the sniffer below may replace it with the connection used by the cell's
            // formula.
            int connID = book.Connections.FirstOrDefault()?.Id ?? 1;
            string Hier = null;
            string[] Members = Array.Empty<string>();
            int? Row = default;
            int? Col = default;

            // the Active cell may not be a member formula,
            // just ignore the exception
            try
            {
                book.ArgumentSniffer.EvaluateXL3MemberFormula(point, out Method, out connID, out Hier, out Members, out Row, out Col);
            }
            catch
            {
            }

            var conn = default(TalmeVio.Data.Connection);
            var hier = default(string);
            var hierVar = default(IVariable<string>);
            var sels = default(IEnumerable<MemberSelection>);
            var insertAsText = false;
            var insertSingleCell = false;
            var insertRight = false;
            var destination = point;

            // The first callback seeds the dialog with the sniffed connection, hierarchy and the
            // cell's current formula; the second copies the dialog's choices into the locals,
            // since they are used after the dialog has closed.
            var ok = FormExtensions.ShowDialog<IInsertMemberLookup>(f =>
            {
                f.Init(book, book.Connections, point, connID, Hier, point.Formula);

            }, f =>
            {
                conn = f.Connection;
                destination = (Range)f.Destination.Range;
                hier = f.HierarchyUniqueName;
                hierVar = f.HierarchyVariable;
                sels = f.MemberSelections;
                insertAsText = f.InsertAsText;
                insertSingleCell = f.InsertSingleCell;
                insertRight = f.InsertRight;
            }) == true;

            if (ok)
            {
                // With no hierarchy chosen, OK still returns true but inserts nothing.
                if (hier != null)
                {
                    var serialiser = new MemberLookupSerialiser(WorkbookSet.DataEngine, conn);
                    var forms = serialiser.GenerateMemberFormulae(hier, hierVar, sels, insertAsText, insertSingleCell, TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberLookup, null);

                    // Screen updating is hidden for the whole batch, so the formulas appear
                    // together instead of cell by cell.
                    using (new ExcelHideUpdate(this.WorkbookSet.Application))
                    {
                        // Formulas go into consecutive cells to the right or downward. The edge
                        // check runs after a write, so the edge cell still gets a formula and any
                        // rest are dropped: with three formulas and the destination on the sheet's
                        // last column with insertRight, only the first is written.
                        foreach (var formula in forms)
                        {
                            WorkbookSet.SetFormula(destination.ExcelRange, formula);

                            if (insertRight)
                            {
                                if (destination.Column == WorkbookSet.GetMaxColumn()) break;
                                destination = (Range)destination.Offset(0, 1);
                            }
                            else
                            {
                                if (destination.Row == WorkbookSet.GetMaxRow()) break;
                                destination = (Range)destination.Offset(1, 0);
                            }
                        }
                    }
                }
            }

            return ok;
        }


        public void ShowInsertMemberNavigate()
        {
            if (CheckHasConnection(false) != null)
            {
                if (UseVueUI)
                {
                    ShowVueInsertMemberNavigate();
                    return;
                }

                using (InsertMemberNavigate Form = new InsertMemberNavigate())
                {
                    Form.InitInsertMemberNavigate(WorkbookSet);
                    Form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// The dialog starts from the active cell; on OK its formula is written to the destination
        /// the user picked, which may differ from the active cell.
        /// </summary>
        void ShowVueInsertMemberNavigate()
        {
            var book = WorkbookSet.GetWorkbook();
            var formula = "";
            Range destination = null;
            var ok = FormExtensions.ShowDialog<IInsertMemberNavigate>(f =>
            {
                f.Init(book, book.Connections, WorkbookSet.ActiveCell);
            }, f =>
            {
                formula = f.Formula;
                destination = (Range)f.Destination;
            }) == true;

            if (ok)
            {
                WorkbookSet.SetFormula(destination.ExcelRange, formula);
            }
        }

        public void ShowInsertPropertyLookup()
        {
            if (CheckHasConnection(false) != null)
            {
                if (UseVueUI)
                {
                    ShowVueInsertPropertyLookup();
                    return;
                }

                using (InsertMemberProperty Form = new InsertMemberProperty())
                {
                    Form.InitInsertMemberProperty(WorkbookSet);
                    Form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Same flow as the navigate dialog, except the formula is built by GenerateFormula inside
        /// the result callback, before the dialog is disposed.
        /// </summary>
        void ShowVueInsertPropertyLookup()
        {
            var book = WorkbookSet.GetWorkbook();
            var formula = "";
            Range destination = null;
            var ok = FormExtensions.ShowDialog<IInsertMemberProperty>(f =>
            {
                f.Init(book, book.Connections, WorkbookSet.ActiveCell);
            }, f =>
            {
                formula = f.GenerateFormula();
                destination = (Range)f.Destination;
            }) == true;

            if (ok)
            {
                WorkbookSet.SetFormula(destination.ExcelRange, formula);
            }
        }

        /// <summary>
        /// Has no Vue branch, so the WinForms dialog is used whatever UseVueUI is.
        /// </summary>
        public void ShowInsertAliasLookup()
        {
            if (CheckHasConnection(false) != null)
            {
                using (InsertMemberAlias Form = new InsertMemberAlias())
                {
                    Form.InitInsertMemberAlias(WorkbookSet);
                    Form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Needs an active cell; without one, for instance when no sheet is active, nothing is
        /// shown.
        /// </summary>
        public void ShowInsertLink()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            if (UseVueUI)
            {
                ShowVueInsertLink();
                return;
            }

            using (InsertLinkForm dlg = new InsertLinkForm(WorkbookSet))
            {
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Differs from ShowInsertLink only on the WinForms path, where the active cell is passed
        /// so the dialog edits the link already in it; the Vue path runs the same code as insert.
        /// </summary>
        public void ShowEditLink()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            if (UseVueUI)
            {
                ShowVueInsertLink();
                return;
            }

            using (InsertLinkForm dlg = new InsertLinkForm(WorkbookSet, WorkbookSet.ActiveCell))
            {
                dlg.ShowDialog();
            }
        }

        void ShowVueInsertLink()
        {
            FormExtensions.ShowDialog<IInsertLink>(f =>
            {
                f.Init(WorkbookSet.ActiveCell);
            }, null);
        }

        /// <summary>
        /// On OK the dialog's formula overwrites the active cell's formula; cancel leaves the cell
        /// unchanged.
        /// </summary>
        public void ShowInsertWebReportLink()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (InsertWebReportLink dlg = new InsertWebReportLink(WorkbookSet))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    WorkbookSet.ActiveCell.Formula = dlg.Formula;
                }
            }
        }

        public void ShowEditWebReportLink()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (InsertWebReportLink dlg = new InsertWebReportLink(WorkbookSet, WorkbookSet.ActiveCell))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    WorkbookSet.ActiveCell.Formula = dlg.Formula;
                }
            }
        }

        /// <summary>
        /// Convenience overloads: any query type is accepted and no database capability is
        /// required.
        /// </summary>
        public Connection CheckHasConnection(bool NeedSpecificConnection)
        {
            return CheckHasConnection(NeedSpecificConnection, QueryTypes.Any);
        }

        public Connection CheckHasConnection(bool NeedSpecificConnection, QueryTypes type)
        {
            return CheckHasConnection(NeedSpecificConnection, type, null);
        }

        /// <summary>
        /// Returns the connection to use, or null when none is suitable or the user cancels.
        /// Candidates are workbook connections whose usable query types share at least one flag
        /// with type and, if requiredCapability is given, that have that capability enabled.
        /// </summary>
        public Connection CheckHasConnection(bool NeedSpecificConnection, QueryTypes type, DatabaseCapabilities.Capabilities? requiredCapability)
        {
            var book = WorkbookSet.GetWorkbook();
            var conns = (from Connection conn in book.Connections where (WorkbookSet.DataEngine.GetUsableQueryTypes(conn) & type) != 0 && (requiredCapability.HasValue == false || DatabaseCapabilities.Enabled(WorkbookSet.DataEngine, conn, requiredCapability.Value)) select conn).ToList();

            Connection selectedConn = null;
            Connection dbConn;
            // The cube picker is offered only when a specific connection is needed and the
            // workbook agrees to show it; cancelling it ends the whole call with null rather than
            // falling back to the connection manager.
            if (NeedSpecificConnection && book.ShowCubePickerForNewReport(WorkbookSet.DataEngine, conns, out dbConn))
            {
                var ok = FormExtensions.ShowDialog<ICubePicker, IVueCubePicker>(UseVueUI, f =>
                {
                    f.SetOlapContext(conns, dbConn);
                }, f =>
                {
                    selectedConn = f.SelectedConnection;
                });

                if (ok != true)
                {
                    return null;
                }
            }

            if (selectedConn == null)
            {
                // Opens the connection manager when no candidate exists, or when a specific
                // connection is needed and there is more than one candidate, or more than one OLAP
                // plus relational connection in total. For example, with NeedSpecificConnection
                // false and two candidates, the first is used with no dialog.
                if (conns.Count == 0 || (NeedSpecificConnection && conns.Count > 1) || (NeedSpecificConnection && (book.Connections.Count + book.RelationalConnections.Count) > 1))
                {
                    selectedConn = ShowManageMDConnections(true, type, requiredCapability);
                }
                else
                {
                    selectedConn = conns.First();
                }
            }

            // The as cast returns null for a non-Connection result, and the copy made there means
            // later changes do not touch the workbook's own connection object.
            selectedConn = HandlePivotViewDefinition(selectedConn) as Connection;

            // Checked again because the connection manager can return a connection that does not
            // support the requested query type; the user is told and null is returned.
            if (selectedConn != null && (WorkbookSet.DataEngine.GetUsableQueryTypes(selectedConn) & type) == 0)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("ConnectionNotSuitable"));
                selectedConn = null;
            }

            return selectedConn;
        }

        /// <summary>
        /// Connection types with a separate connection per object get a fresh copy, so each report
        /// can change its own connection; any other type, or null, is returned unchanged.
        /// </summary>
        IConnection HandlePivotViewDefinition(IConnection conn)
        {
            var extended = conn as Connection;
            if (extended != null && extended.Type.HasSeparateConnectionPerObject())
            {
                // Make a copy so we can use this object for different things
                var copy = new Connection();
                copy.CopyFrom(extended);
                return copy;
            }

            return conn;
        }
        /// <summary>
        /// Opens one of two fixed web pages in the default browser, picked by the license check's
        /// IsTM1VisAddin flag.
        /// </summary>
        public void ShowYouTube()
        {
            if (WorkbookSet.LicenseCheck.IsTM1VisAddin)
            {
                System.Diagnostics.Process.Start(@"https://videos.vendor.example/playlist");
            }
            else
            {
                System.Diagnostics.Process.Start(@"https://community.vendor.example/discussion/reporting-guide");
            }
        }

        /// <summary>
        /// Looks for the file in the Samples folder under the install path and opens it with the
        /// program Windows associates with it; a missing file only shows a message.
        /// </summary>
        public void OpenSampleWorkbook(string file)
        {
            var path = WorkbookSet.GetInstallPath() + "\\Samples\\" + file;
            if (File.Exists(path))
            {
                System.Diagnostics.Process.Start(path);
            }
            else
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show("Could not find file");
            }
        }

        /// <summary>
        /// Builds a grid with a default report on oConn, asking for a specific connection when none
        /// is passed. Returns the grid directly when skipForm is true, otherwise only if the grid
        /// editor returns true; null means no connection or a cancelled editor.
        /// </summary>
        private Grid GetUserReport(bool skipForm, Connection oConn = null, bool buildDefaultView = true)
        {
            if (oConn == null)
            {
                oConn = CheckHasConnection(true);
            }

            if (oConn != null)
            {
                Workbook oBook = WorkbookSet.GetWorkbook();

                Grid oGrid = new Grid();

                Report oReport;
                // For an AdomdNet connection whose cube reports CUBE_TYPE "VIRTUAL CUBE", the
                // report is built against the connection's cube name explicitly; other
                // connections, or buildDefaultView false, use the plain overload.
                if (buildDefaultView && oConn.Type == ConnectionType.AdomdNet && WorkbookSet.DataEngine.GetCubeProp(oConn, "CUBE_TYPE") == "VIRTUAL CUBE")
                {
                    oReport = WorkbookSet.DataEngine.BuildReport(oConn, oConn.Cube.Value, false);
                }
                else
                {
                    oReport = WorkbookSet.DataEngine.BuildReport(oConn, false);
                }

                oGrid.Report = oReport;
                // Defaults are applied before the editor opens, so the user starts from the
                // user-setting defaults rather than an empty grid.
                new ExcelGridController(WorkbookSet.DataEngine, oBook, oGrid).InitDefaults(WorkbookSet.UserSettings, true);

                if (skipForm)
                {
                    return oGrid;
                }

                if (FormExtensions.ShowDialog<IGridEditor, IVueGridEditor>(UseVueUI, f =>
                {
                    f.Grid = oGrid;
                }, null) == true)
                {
                    return oGrid;
                }
            }

            return null;
        }

        /// <summary>
        /// Data.Connection values become grids; any other IConnection is inserted as a table
        /// report.
        /// </summary>
        internal void InsertGridOrTable()
        {
            IConnection conn;
            if (!TryGetConnection(out conn))
                return;

            if (conn is TalmeVio.Data.Connection)
                InsertGrid((TalmeVio.Data.Connection)conn);
            else
                InsertTableReport(conn);
        }

        /// <summary>
        /// Location is checked before any connection prompt, so a bad active cell stops the flow
        /// before the user is asked anything. When DefaultToTaskPane is set, the grid editor is
        /// skipped and editing is left to the task pane.
        /// </summary>
        public void InsertGrid(Connection conn = null)
        {
            if (!CheckGridInsertLocation())
            {
                return;
            }

            Grid oGrid = GetUserReport(WorkbookSet.UserSettings.DefaultToTaskPane, conn);
            if (oGrid == null)
            {
                return;
            }

            InsertGrid(oGrid);
        }

        /// <summary>
        /// On a dashboard sheet SetupDashboardGrid replaces the destination and may return a
        /// viewport; after the grid is added, dashboard links are updated and that viewport is
        /// given a refresh formula and refreshed before other required viewports.
        /// </summary>
        private void InsertGrid(Grid oGrid)
        {
            var dest = WorkbookSet.ActiveCell;

            var sheet = WorkbookSet.GetWorksheet();
            Viewport vp = null;
            if (sheet.IsDashboard)
            {
                dest = SetupDashboardGrid(oGrid, out vp);
            }

            AddGrid(oGrid, dest);

            if (sheet.IsDashboard)
            {
                ExcelDashboardHelper.UpdateLinks(sheet);

                if (vp != null)
                {
                    sheet.Workbook.SetRefreshFormula("viewport", vp);
                    sheet.Workbook.RefreshViewport(vp.Guid);

                    RefreshRequiredViewports(sheet.Workbook);
                }
            }
        }

        /// <summary>
        /// Order matters here: the grid is added and its formats ensured before reports refresh,
        /// and the ribbon and task pane are updated last so they see the new grid.
        /// </summary>
        private void AddGrid(Grid oGrid, Range dest)
        {
            WorkbookSet.AddGrid(dest, oGrid);
            EnsureGridFormats(dest.Worksheet.Workbook, oGrid);

            RefreshRequiredReports();
            Menus.UpdateRibbon(false);
            // The task pane is opened only if it is hidden and the user prefers it, since toggling
            // a visible pane would close it.
            if (TaskPaneVisible == false && WorkbookSet.UserSettings.DefaultToTaskPane)
            {
                ToggleTaskPane();
            }

            UpdateTaskPaneIfVisible();
        }

        private void EnsureGridFormats(Workbook workbook, Grid grid)
        {
            new ExcelGridController(WorkbookSet.DataEngine, workbook, grid).InitDefaultFormats();
        }

        public bool CheckGridInsertLocation()
        {
            return CheckGridInsertLocation(WorkbookSet.ActiveCell);
        }

        /// <summary>
        /// A null cell, or a cell inside the outer rectangle of an existing grid, is rejected; only
        /// the second case shows a message.
        /// </summary>
        public bool CheckGridInsertLocation(Range cell)
        {
            if (cell == null)
            {
                return false;
            }

            if (WorkbookSet.GetGridFromOuterRectangle(cell) != null)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("invalidGridLocation"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Event-handler form, so the refresh can be attached to events that carry sender and
        /// EventArgs.
        /// </summary>
        private void RefreshRequiredReports(object sender, EventArgs e)
        {
            RefreshRequiredReports();
        }

        internal void RefreshRequiredReports()
        {
            RefreshRequiredReports(WorkbookSet.GetWorkbook());
        }

        /// <summary>
        /// Defaults to letting the user edit connections that fail validation during the refresh.
        /// </summary>
        internal void RefreshRequiredReports(Workbook book)
        {
            RefreshRequiredReports(book, true);
        }

        /// <summary>
        /// After the workbook's reports refresh, the task panes and ribbons are brought in line.
        /// The grid ribbon is invalidated when its tab is visible or its visibility differs from
        /// GridRibbonVisible, so a tab that just went hidden is redrawn too.
        /// </summary>
        internal void RefreshRequiredReports(Workbook book, bool allowUserEditInvalidConnections)
        {
            ExcelBookReportsSerialiser.RefreshRequiredReports(WorkbookSet, book, allowUserEditInvalidConnections);

            RefreshTaskPaneIfVisible(true);
            RefreshWritebackTaskpane();

            if(Menus.GetGridRibbonTabVisible() || (GridRibbonVisible != Menus.GetGridRibbonTabVisible()))
            {
                Menus.InvalidateGridRibbon();
            } 
            if (Menus.GetFreeformRibbonTabVisible())
            {
                Menus.InvalidateFreeformRibbon();
            }
        }

        /// <summary>
        /// Runs an Excel macro with one argument; Type.Missing fills the other optional argument
        /// slots of Application.Run. The call runs inside a safe-locale scope, and any exception,
        /// such as a missing macro, is swallowed, so callers get no signal of failure.
        /// </summary>
        internal void RunExcelMacro(string strMacro, object oParm1)
        {
            try
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    Application.Run(strMacro, oParm1, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only if the active workbook can be taken off the blacklist; connections are
        /// validated and activation run only when the hook event for it is raised, but the ribbon
        /// is invalidated either way.
        /// </summary>
        internal void ReactivateWorkbook()
        {
            var oWB = this.Application.ActiveWorkbook;

            if (oWB.Unblacklist())
            {
                if (ExcelHooks.RaiseEventForWorkbook(oWB))
                {
                    WorkbookSet.UpdateAndValidateConnections(oWB);
                    WorkbookActivate(oWB);
                }
                Menus.InvalidateRibbon();
            }
        }
        /// <summary>
        /// Removing the hash lets a later reopen of a workbook with the same hash run the open
        /// handling again.
        /// </summary>
        internal void OnWorkbookClose(Microsoft.Office.Interop.Excel.Workbook oWB)
        {
            int hash = oWB.GetHashCode();
            if (_workbooksOpenFired!=null && _workbooksOpenFired.Contains(hash))
                _workbooksOpenFired.Remove(hash);
        }

        internal void OnWorkbookOpen(Microsoft.Office.Interop.Excel.Workbook oWB)
        {
            if (!_workbooksOpenFired.Contains(oWB.GetHashCode()))
            {
                try
                {
                    // Any exception while removing user controls is ignored, and the finally block
                    // still records the workbook, so a failure is not retried on later open
                    // events.
                    RemoveAllUserControls(oWB, true);
                }
                catch
                {
                }
                finally
                {
                    _workbooksOpenFired.Add(oWB.GetHashCode());
                }
            }
        }
    }
}
