/*
 * Handles axis-level changes to grids, cell history and drilldown, insertion of published SQL
 * tables, and placement of WPF controls on worksheets. Grid commands start from the active cell,
 * resolve the grid and the axis under it, change the report definition and then refresh the grid
 * or its dependent reports. Control insertion follows one pattern. Dashboard sheets hand the model
 * object to ExcelDashboardHelper and get null back. Other sheets resolve the control from
 * ServiceProvider, wrap it in a resizeable container, bind the container to WorkbookSet and the
 * workbook, and then hook the control's events.
 */
#pragma warning disable 612 //Just compiler warnings for obsolete, should stay fixed over releases
#pragma warning disable 618 //Just compiler warnings for obsolete, should stay fixed over releases

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Addin.Advanced;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using BusinessChart = TalmeVio.Excel.Model.BusinessChart;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using TableQueryTypePicker = TalmeVio.Excel.UserInterface.Forms.TableQueryTypePicker;
using Range = TalmeVio.Excel.Model.Range;
using Tuple = TalmeVio.Data.ReportDefinition.Tuple;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, Excel.Model.IConnectionCallbacks
    {
        /// <summary>
        /// Builds a named set from the axis under the active cell, registers it for the grid's
        /// connection, and replaces the axis contents with a single selection of that set.
        /// </summary>
        internal void CreateAxisNamedSet()
        {
            Grid oGrid = GetActiveGrid(WorkbookSet.ActiveCell);

            Workbook oWB = WorkbookSet.GetWorkbook();

            Axes oAx = GetGridAxisFromCell();

            // GetGridAxisFromCell returns Unknown when there is no active cell or no grid, so this
            // return also guards the later uses of oGrid.
            if (oAx == Axes.Unknown) return;


            using (GridAxisSetForm oForm = new GridAxisSetForm())
            {
                if (oForm.ShowDialog() == DialogResult.OK)
                {
                    // A dialog confirmed with an empty set name does nothing.
                    if (!String.IsNullOrEmpty(oForm.SetName))
                    {
                        Connection c = oGrid.Report.Connection;
                        Axis axis = oGrid.Report.Axes[oAx];
                        string expr;
                        bool dynamic;
                        // With UseMembers the set expression lists the members currently shown on
                        // the axis and the set is marked static. Otherwise the expression is
                        // generated from the axis definition and the set is marked dynamic.
                        if (oForm.UseMembers)
                        {
                            dynamic = false;
                            expr = WorkbookSet.DataEngine.GenerateMemberSetString(c,
                                oGrid.MembersOnAxis(oAx));
                        }
                        else
                        {
                            dynamic = true;
                            expr = WorkbookSet.DataEngine.GenerateMemberSetString(c,
                                axis);
                        }

                        SessionSet set = new SessionSet()
                        {
                            Caption = oForm.SetName,
                            Expression = expr,
                            Dynamic = dynamic,
                            Visible = true
                        };
                        // GetOrAdd creates the per-connection calculation list on first use, so
                        // the first set for a connection needs no setup elsewhere.
                        oWB.SessionCalculations.GetOrAdd(c).Add(set);

                        // The set is registered with the data engine before the axis is rewritten,
                        // because the refreshed axis refers to it only through its caption.
                        WorkbookSet.DataEngine.RegisterCalcSet(oGrid.Report.Connection, set);

                        // Existing selections are cleared, so after the refresh the axis holds
                        // exactly one member set containing only the named set.
                        axis.ClearMemberSelections();
                        MemberSet m = new MemberSet();
                        axis.MemberSets.Add(m);
                        m.MemberSelections.Add(new MemberSelection(new NamedSet(set.Caption)));
                        RefreshGrid(oGrid.Location.Worksheet, oGrid, false);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every set function from the axis under the active cell. It also drops excluded
        /// tuples that belong entirely to that axis, then refreshes the grid.
        /// </summary>
        internal void ClearAxisSetFunctions()
        {
            Range oCell = WorkbookSet.ActiveCell;
            Grid oGrid = GetActiveGrid(oCell);
            if (oCell == null || oGrid == null) return;

            Workbook oWB = WorkbookSet.GetWorkbook();

            GetGridCellLocation(oCell, out GridFormatType gFH, out GridFormatType gFV);

            Point p = oCell.Location;

            Axes oAx;
            // A dimension label cell names its axis directly. Any other cell is resolved through
            // its member position, and only the axis output is used.
            if (gFH == GridFormatType.DimensionLabel)
            {
                oAx = oGrid.GetAxisLabel(p);
            }
            else
            {
                oGrid.GetMemberPosition(p, out oAx, out _, out _);
            }
            if (oAx == Axes.Unknown) return;


            Axis oAxis = oGrid.Report.Axes[oAx];
            oAxis.SetFunctions.Clear();

            List<Tuple> oDelMe = new List<Tuple>();
            foreach (Tuple t in oGrid.Report.ExcludedTuples)
            {
                // A tuple is removed when every dimension in it is on this axis, compared
                // case-insensitively. Example: with Time and Product on the axis, a tuple over
                // Time is removed (1 match of 1), while a tuple over Time and Region is kept (1
                // match of 2). A tuple with no dimensions also matches (0 of 0).
                if (t.Dimensionality.Where(uniquename => oAxis.Dimensions.Exists(dim => dim.UniqueName.ToLower() == uniquename.ToLower())).Count() == t.Dimensionality.Count())
                {
                    oDelMe.Add(t);
                }
            }
            // Matches are collected first and removed afterwards, so the ExcludedTuples list is
            // not modified while it is being enumerated.
            oGrid.Report.ExcludedTuples.RemoveAll(checkdel => oDelMe.Contains(checkdel));


            RefreshGrid(oGrid.Location.Worksheet, oGrid, false);
        }

        internal void EditAxisSetFunctions()
        {
            EditAxis(AxisDesigner.OpeningTab.SetFunctions);
        }

        internal void EditAxisExcludedMembers()
        {
            EditAxis(AxisDesigner.OpeningTab.ExcludedTuples);
        }

        /// <summary>
        /// Opens the axis designer on the requested tab for the axis under the active cell. Only an
        /// OK result refreshes the grid and the workbook's dependent reports.
        /// </summary>
        internal void EditAxis(AxisDesigner.OpeningTab tab)
        {
            Grid oGrid = GetActiveGrid(WorkbookSet.ActiveCell);

            Workbook oWB = WorkbookSet.GetWorkbook();

            Axes oAx = GetGridAxisFromCell();
            if (oAx == Axes.Unknown)
            {
                return;
            }

            Axis axis = oGrid.Report.Axes[oAx];

            using (AxisDesigner frm = new AxisDesigner())
            {
                frm.InitAxisDesigner(oGrid.Report, axis, WorkbookSet, oWB, tab);
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    oWB.RefreshGrid(oGrid);
                    RefreshRequiredReports(oWB);
                }
            }
        }

        /// <summary>
        /// Maps the active cell to the grid axis it belongs to, or returns Unknown when there is no
        /// active cell or grid. Only the horizontal format type decides which lookup is used.
        /// </summary>
        private Axes GetGridAxisFromCell()
        {
            Grid oGrid = GetActiveGrid(WorkbookSet.ActiveCell);

            //check if active cell is the grid
            Range oCell = WorkbookSet.ActiveCell;
            if ((oCell == null || oGrid == null))
            {
                return Axes.Unknown;
            }

            GetGridCellLocation(oCell, out GridFormatType gFH, out GridFormatType gFV);


            Point p = oCell.Location;

            Axes oAx;
            if (gFH == GridFormatType.DimensionLabel)
            {
                oAx = oGrid.GetAxisLabel(p);
            }
            else
            {
                oGrid.GetMemberPosition(p, out oAx, out _, out _);
            }
            return oAx;
        }

        /// <summary>
        /// Shows value history for the tuple behind the active cell. It first tries the cell as a
        /// grid data cell whose members are real. If that fails, it treats the cell as an axis
        /// member header and combines that member with the grid's filters.
        /// </summary>
        internal void GridCellHistory()
        {
            //Check if the active cell is within the grid
            Range oCell = WorkbookSet.ActiveCell;

            Grid oGrid = GetActiveGrid(oCell);
            if (oGrid == null) return;

            string[] m;
            if (!(CheckCellInGridDataAndRealMembers(oCell, oGrid)
                && TryGetGridCellMembers(oCell, out m)))
            {
                //is this a member on an axis?
                if (GetGridMember(oCell, out Grid oMemberGrid, out Axes oMemberAxis, out int iArrayPosition, out MemberInfo memberInfo))
                {
                    // A header cell on a non-member row or column, or one whose filters can't be
                    // read, gets the same message as an unresolvable cell.
                    if (CheckColumnIsNonMember(oGrid, oCell.Column) ||
                        CheckRowIsNonMember(oGrid, oCell.Row) ||
                        !TryGetGridFilters(oGrid, oCell, out var oFilters))
                    {
                        MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));
                        return;
                    }

                    // The tuple puts the header member's unique name first, followed by the filter
                    // members.
                    m = new[] { memberInfo.UniqueName }.Concat(oFilters).ToArray();
                }
                else
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));
                    return;
                }
            }

            ShowTupleHistory(oGrid.Report.Connection, m);
        }

        /// <summary>
        /// Shows history for a lookup formula in the active cell. The formula arguments are read as
        /// a standard lookup, or as a read-write lookup when the first form does not match.
        /// </summary>
        public void FormulaCellHistory()
        {
            if (WorkbookSet.ActiveCell == null) return;

            Workbook wb = WorkbookSet.GetWorkbook();
            WorkbookSet.GetWorksheet();
            //Using ActiveCell because ActiveCell works with formula ranges.
            Range cell = WorkbookSet.ActiveCell;

            // The second evaluation runs only when the first fails, and it overwrites the same
            // connectionIndex and oSorted outputs.
            if (!(wb.ArgumentSniffer.EvaluateXL3LookupArguments(cell,
                    out int connectionIndex, out string[] _, out string[] oSorted)
                || wb.ArgumentSniffer.EvaluateXL3LookupRWArguments(cell,
                    out connectionIndex, out _, out oSorted)))
            {
                return;
            }

            // connectionIndex comes from the formula arguments and indexes the workbook's
            // connection list.
            Connection conn = wb.Connections[connectionIndex];
            if (conn == null) return;

            var tupleCollection = wb.QueryEngine.ConvertFormulaWithMembers(conn, oSorted);
            // History takes a single tuple, so each converted argument has to resolve to exactly
            // one member. That check is what makes the mems[0] selection below valid.
            if (tupleCollection.Any(mems => mems.Length != 1))
            {
                MessageBox.Show("Can't see history for multiple filters.");
                return;
            }

            ShowTupleHistory(conn, tupleCollection.Select(mems => mems[0]).ToArray());
        }

        private void ShowTupleHistory(Connection conn, string[] tuple)
        {
            // The history dialog is opened through the current thread's dispatcher, and the call
            // waits until the delegate has run.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                FormExtensions.ShowDialog((ICellHistory f) => f.SetOlapContext(conn, tuple));
            });
        }

        /// <summary>
        /// Drilldown is offered only for grid data cells whose members are real and can be read.
        /// Any other cell is ignored without a message.
        /// </summary>
        internal void GridFormulaDrilldown()
        {
            //show drilldown of a grid cell if possible
            Range cell = WorkbookSet.ActiveCell;

            Grid grid = GetActiveGrid(cell);
            if (grid == null) return;

            if (CheckCellInGridDataAndRealMembers(cell, grid)
                && TryGetGridCellMembers(cell, out var memberUniqueNames))
            {
                ShowFormulaDrilldown(grid.Report.Connection, memberUniqueNames);
            }
        }

        private void ShowFormulaDrilldown(Connection conn, string[] tuple)
        {
            // GetPaneIfCreated does not create the pane. An existing pane is cleared before the
            // new drilldown is queried, and ShowFormulaDrilldownPane then displays the results.
            WPFTaskPane p = GetPaneIfCreated<WPFTaskPane>(TaskPaneFactory.FormulaDrilldownPane);

            if (p != null)
            {
                p.Clear();
            }

            FormulaDrilldownResult queryResults = WorkbookSet.DataEngine.GetFormulaDrilldown(conn, tuple);
            ShowFormulaDrilldownPane(queryResults);
        }

        #region Grid and Support

        #region Tables

        /// <summary>
        /// Inserts a table driven by a published SQL query at the active cell. The command needs
        /// the query-tables license, and a cell already inside a table opens the table editor
        /// instead.
        /// </summary>
        internal void InsertPublishedSqlTableReport()
        {
            if (!WorkbookSet.LicenseCheck.CanUseQueryTables) return;



            Range c = WorkbookSet.ActiveCell;
            if (c == null) return;

            if (((Worksheet)c.Worksheet).TryGetTable(c.Location, out _))
            {
                //edit not insert
                TableEdit();
                return;
            }

            Workbook oWB = WorkbookSet.GetWorkbook();


            TalmeVio.Model.Table oT = null;


            if (!TableQueryTypePicker.TryGetPublishedSql(WorkbookSet, oWB, out SqlQuery query))
            {
                return;
            }

            //set up parameters
            using (var mpf = new ManageSqlParametersForm(WorkbookSet, query))
            {
                // The parameter dialog appears only when the query has parameters. Cancelling it
                // abandons the insertion, and a query without parameters goes straight to table
                // creation.
                if (mpf.ParameterCount > 0)
                {
                    if (mpf.ShowDialog() != DialogResult.OK) return;
                }
            }

            oT = new TalmeVio.Model.Table()
            {
                Query = query
            };

            // TableEdited runs before the location is read, and the next lines use the table's
            // Location when it is set.
            TableQueryTypePicker.TableEdited(oWB, oT);

            if (oT == null)
            {
                return;
            }

            // The table's own location wins. The active cell is the fallback, and the target must
            // still pass CheckGridInsertLocation.
            Range oCell = (Range)oT.Location ?? c;
            if (!CheckGridInsertLocation(oCell)) return;
            InsertTableAtCell(oWB, oCell, oT);
        }

        #endregion

        #region Controls

        #region AnnotatedView

        /// <summary>
        /// Adds an annotated viewport to a sheet. Without the messaging license it throws with a
        /// localized text. On a dashboard sheet it inserts through the dashboard helper and returns
        /// null. On a normal sheet it returns the created control.
        /// </summary>
        private IAnnotatedViewport AddAnnotatedViewportControl(Workbook oWB, Worksheet oSheet, AnnotatedViewport vp,
    RectangleF oPos)
        {
            if (!WorkbookSet.LicenseCheck.CanUseMessage)
            {
                throw new Exception(TextResources.GetString("annotatedNoLicense"));
            }

            IAnnotatedViewport oAnn = null;

            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(vp, oSheet, false);
                return null;
            }

            // normal sheet

            oAnn = ServiceProvider.Current.GetInstance<IAnnotatedViewport>();
            IExcelWPFContainer c = null;
            // RectangleF.Empty means no position was given, so the container uses its default
            // placement. Otherwise the rectangle, sheet and viewport position the shape.
            if (oPos == RectangleF.Empty)
            {
                c = ExcelResizeableControl.InsertWpf(oAnn);
            }
            else
            {
                c = ExcelResizeableControl.InsertWpf(oAnn, oPos, oSheet, vp);
            }

            c.SetObjects(WorkbookSet, oWB);
            oAnn.Viewport = vp;

            // The shape's visibility follows the viewport model's Visible flag.
            c.ShapeVisible = vp.Visible;
            return oAnn;
        }

        #endregion

        #region DimensionSlicer

        /// <summary>
        /// Adds a slicer control for a dimension slicer model. The result is null on dashboard
        /// sheets. On a normal sheet it is the created slicer, even when a later step failed and
        /// the error was reported.
        /// </summary>
        private IDimensionSlicer AddDimensionSlicerControl(Workbook oWB, Worksheet oSheet, DimensionSlicer oSel,

            RectangleF oPos, bool SetInitialSelection)
        {
            IDimensionSlicer slicer = null;
            try
            {
                if (oSheet.IsDashboard)
                {
                    //We want converted slicer, with the correct controls (which are not dynamic).
                    ExcelDashboardHelper.Insert(oSel, oSheet, false);
                    return null;
                }

                // normal sheet

                slicer = ServiceProvider.Current.GetInstance<IDimensionSlicer>();

                IExcelWPFContainer excelSlicer = null;
                if (oPos == RectangleF.Empty)
                {
                    // The slicer is cast to object here and in the other branch, so both calls
                    // pass it as a plain object.
                    excelSlicer = ExcelResizeableControl.InsertWpf((object)slicer);
                }
                else
                {
                    excelSlicer = ExcelResizeableControl.InsertWpf((object)slicer, oPos, oSheet, oSel);
                }

                excelSlicer.SetObjects(WorkbookSet, oWB);
                slicer.Slicer = oSel;

                // SetInitialSelection is passed straight to the slicer refresh.
                if (SetInitialSelection)
                {
                    slicer.RefreshSlicerWithInitialSelection(true);
                }
                else
                {
                    slicer.RefreshSlicerWithInitialSelection(false);
                }

                excelSlicer.ShapeVisible = oSel.Visible;
            }
            catch (COMException e) when (e.ErrorCode == -2146827284)
            {
                throw;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Error inserting slicer control {0} \r\n", oSel.GetCaption(oWB)), ex);
                _logger.Error(ex, "Error inserting slicer control {0}", oSel.GetCaption(oWB));
            }
            return slicer;
        }

        /// <summary>
        /// Convenience overload: default placement and no initial selection.
        /// </summary>
        private IDimensionSlicer AddDimensionSlicerControl(Workbook oWB, Worksheet oSheet, DimensionSlicer oSel)
        {
            return AddDimensionSlicerControl(oWB, oSheet, oSel, RectangleF.Empty, false);
        }

        /// <summary>
        /// This method placed here to make this class deal with the list view and its actions.
        /// </summary>
        /// <param name="widget"></param>
        private void SetupWidgetContainerControl(IWidgetContainer widget)
        {
            widget.Copy += Widget_Copy;
        }

        private void Widget_Copy(object sender, EventArgs<Guid> e)
        {
        }

        /// <summary>
        /// This method placed here to make this class deal with the list view and its actions.
        /// </summary>
        /// <param name="slicerList"></param>
        private void SetupDimensionSlicerListControl(IDimensionSlicerList slicerList)
        {
            slicerList.Copy += OnDimensionSlicerListCopy;
        }

        /// <summary>
        /// Copies a slicer list control onto the sheet the workbook assigns to that list.
        /// CopyControls_WPF gets two callbacks: one copies the list to a sheet and rectangle and
        /// returns the new object's Guid, and one refreshes the workbook's dependent reports.
        /// </summary>
        private void OnDimensionSlicerListCopy(object sender, EventArgs<Guid> e)
        {
            IDimensionSlicerList oCtrl = (IDimensionSlicerList)sender;
            DimensionSlicerList sl = oCtrl.SlicerList;

            Worksheet targetSheet = (Worksheet)(object)((TalmeVio.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForDimensionSlicerList(sl);
            this.CopyControls_WPF(oCtrl, targetSheet,
                (ctl, sheet, rect) => CopySlicerList(sl, sheet, rect).Guid,
                (ctl, sheet) => RefreshRequiredReports(sheet.Workbook));
        }

        /// <summary>
        /// This method placed here to make this class deal with the list view and its actions.
        /// </summary>
        /// <param name="slicer"></param>
        private void SetupDimensionSlicerControl(IDimensionSlicer slicer)
        {
            slicer.Copy += OnDimensionSlicerCopy;
            slicer.LinkActivateRequired += Ctrl_LinkActivateRequired;

        }


        /// <summary>
        /// Same copy flow as the slicer list, using the slicer's own copy routine and the sheet
        /// GetSheetForSlicer returns for it.
        /// </summary>
        private void OnDimensionSlicerCopy(object sender, EventArgs<Guid> e)
        {
            IDimensionSlicer oCtrl = (IDimensionSlicer)sender;
            DimensionSlicer s = oCtrl.Slicer;

            Worksheet targetSheet = (Worksheet)(object)((TalmeVio.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForSlicer(s, true);
            this.CopyControls_WPF(oCtrl, targetSheet,
                (ctl, sheet, rect) => CopySlicer(s, sheet, rect).Guid,
                (ctl, sheet) => RefreshRequiredReports(sheet.Workbook)
            );
        }

        #endregion


        #region Map

        /// <summary>
        /// Adds a map control. On a dashboard sheet it inserts through the helper and returns null.
        /// </summary>
        private IMap AddMapControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Map oMap, RectangleF oPos)
        {
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(oMap, oSheet, false);
                return null;
            }

            IMap map = ServiceProvider.Current.GetInstance<IMap>();
            map.SetObjects(oWB, oSheet, oMap);
            IExcelWPFContainer c = null;
            // Without a position, the map is placed at the active cell's top-left corner using the
            // default size for ExcelMap. The sheet and model are passed as null in that case. When
            // there is no active cell either, the container's default placement is used.
            if (oPos == RectangleF.Empty)
            {
                Range oCell = WorkbookSet.ActiveCell;
                if (oCell != null)
                {
                    float l = (float)oCell.Left, t = (float)oCell.Top;
                    SizeF size = ExcelResizeableControl.GetDefaultSize(typeof(ExcelMap));
                    RectangleF rect = new RectangleF(l, t, size.Width, size.Height);
                    c = ExcelResizeableControl.InsertWpf(map, rect, null, null);
                }
                else
                {
                    c = ExcelResizeableControl.InsertWpf(map);
                }
            }
            else
            {
                c = ExcelResizeableControl.InsertWpf(map, oPos, oSheet, oMap);
            }

            c.SetObjects(WorkbookSet, oWB);
            // All three objects are non-null here, so SetupMapControl applies them to the control
            // and then hooks the copy handler.
            SetupMapControl(oWB, oSheet, oMap, map);
            return map;
        }
        private IMap AddMapControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Map oMap)
        {
            return AddMapControl(oWB, oSheet, oMap, RectangleF.Empty);
        }

        /// <summary>
        /// With null workbook, sheet and map, only the MapCopy handler is attached and the
        /// control's objects are left as they are.
        /// </summary>
        private void SetupMapControl(IMap oExcelMap)
        {
            SetupMapControl(null, null, null, oExcelMap);
        }
        private void SetupMapControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Map oMap, IMap oExcelMap)
        {
            if (oWB != null && oSheet != null && oMap != null)
            {
                oExcelMap.SetObjects(oWB, oSheet, oMap);
            }
            oExcelMap.MapCopy += OnMapCopy;
        }
        #endregion


        #region Generic
        /// <summary>
        /// Shared insertion path for WPF sheet controls. A dashboard sheet gets the frame inserted
        /// by the helper and default(TControl) back. Otherwise the control is resolved from
        /// ServiceProvider, placed by default or at oPos, bound to the workbook set, and handed to
        /// updateSheetControl for model binding and event setup.
        /// </summary>
        private TControl AddWpfSheetControl<TFloatingObject, TControl>(Workbook oWB, Worksheet oSheet, TFloatingObject frame, RectangleF oPos, Action<TControl> updateSheetControl)
        where TFloatingObject : IGuidObject, TalmeVio.Model.IFloatingObject
        {
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(frame, oSheet, false);
                return default(TControl);
            }

            TControl sheetControl = ServiceProvider.Current.GetInstance<TControl>();
            IExcelWPFContainer c = null;
            if (oPos == RectangleF.Empty)
            {
                c = ExcelResizeableControl.InsertWpf(sheetControl);
            }
            else
            {
                c = ExcelResizeableControl.InsertWpf(sheetControl, oPos, oSheet, frame);
            }

            c.SetObjects(WorkbookSet, oWB);
            updateSheetControl(sheetControl);

            return sheetControl;
        }


        #endregion


        #region CommentFrame

        private ICommentFrame AddCommentFrameControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.CommentFrame frame, RectangleF oPos)
        {
            // UseVueUI only chooses which control interface is resolved. Both branches assign the
            // same frame and pass the control to SetupCommentFrameControl, so the Vue control is
            // also returned as an ICommentFrame.
            if (UseVueUI)
            {
                return AddWpfSheetControl<CommentFrame, IVueCommentFrame>(oWB, oSheet, frame, oPos, f =>
                {
                    f.CommentFrame = frame;
                    SetupCommentFrameControl(f);
                });
            }
            return AddWpfSheetControl<CommentFrame, ICommentFrame>(oWB, oSheet, frame, oPos, f =>
            {
                f.CommentFrame = frame;
                SetupCommentFrameControl(f);
            });
        }
        #endregion




        #region Treemap
        private ITreemap AddTreemapControl(Workbook oWB, Worksheet oSheet, Treemap tree, RectangleF oPos)
        {
            return AddWpfSheetControl<Treemap, ITreemap>(oWB, oSheet, tree, oPos, tm =>
            {
                tm.Treemap = tree;
                SetupTreemapControl(tm);
            });
        }
        /// <summary>
        /// Convenience overload that lets the container choose the placement.
        /// </summary>
        private ITreemap AddTreemapControl(Workbook oWB, Worksheet oSheet, Treemap tree)
        {
            return AddTreemapControl(oWB, oSheet, tree, RectangleF.Empty);
        }




        private void SetupCommentFrameControl(ICommentFrame frame)
        {
            frame.Copy += OnCommentFrameCopy;
        }

        /// <summary>
        /// The treemap draws its chart and formula before its click, copy and edit events are
        /// hooked. The task pane is updated for it only while the pane is visible.
        /// </summary>
        private void SetupTreemapControl(ITreemap treeCtrl)
        {
            treeCtrl.RefreshChartAndFormula();
            treeCtrl.TreemapClicked += OnTreemapClicked;
            treeCtrl.Copy += OnTreemapCopy;
            treeCtrl.TreemapEdited += OnTreemapEdited;
            if (TaskPaneVisible)
            {
                UpdateTreemapPane(treeCtrl, true);
            }
        }
        #endregion
        #region BusinessChart
        /// <summary>
        /// The business chart is bound to its workbook, sheet and model inside the shared insertion
        /// callback, then drawn by SetupBusinessChartControl. On a dashboard sheet the callback
        /// does not run and null is returned.
        /// </summary>
        private IBusinessChart AddBusinessChartControl(Workbook oWB, Worksheet oSheet, BusinessChart chart, RectangleF oPos)
        {
            return AddWpfSheetControl<BusinessChart, IBusinessChart>(oWB, oSheet, chart, oPos, bc =>
            {
                bc.SetObjects(oWB, oSheet, chart);
                SetupBusinessChartControl(bc);
            });
        }

        private void SetupBusinessChartControl(IBusinessChart bc)
        {
            bc.RefreshChart();
        }
        #endregion

        #endregion

        #endregion
    }
}
