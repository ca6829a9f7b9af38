/*
 * Copies and inserts sheet-hosted objects (maps, comment frames, treemaps, widget containers,
 * dimension slicers and slicer lists) for the Core partial class. Control-driven copies go through
 * two generic helpers, one for WinForms controls and one for WPF controls. Each helper asks for a
 * destination range when the source is embedded in a sheet, then calls a type-specific delegate
 * that clones the model and adds it to the target worksheet. It then finds the new OLE control by
 * the returned guid, enables move/size on it and runs an optional refresh delegate. Insert methods
 * build a new model object, usually confirm it through an editor dialog, add it to the active
 * sheet's collection and place a control at the active cell. On dashboard sheets the add-control
 * helpers hand the object to ExcelDashboardHelper and return no control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.DatabaseCapabilities;
using TalmeVio.Model.Widgets;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.Addin
{
    partial class Core
    {
        #region Controlled Components

        /// <param name="copyMethod">
        /// A function to put the copy into a given sheet.
        /// Given the working sheet and a rect. Return the new object's guid.
        /// </param>
        /// <param name="refreshMethod">
        /// A method that issues a command to keep everything consistent.
        /// Given the copy control and working sheet.
        /// </param>
        private TControl CopyControl_WinForms<TControl>( TControl control, Model.Worksheet controlSheet, Func<TControl, Model.Worksheet, RectangleF, Guid> copyMethod,
            Action<TControl, Model.Worksheet> refreshMethod)
            where TControl : class, UserInterface.Controls.Excel.IExcelResizeableControl

        {
            // The locale scope wraps the whole copy: picker, copy delegate, lookup and refresh.
            // The using block disposes it on every return path, including the early null return on
            // cancel.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // Stays Empty when the control is not embedded or the range bounds cannot be read;
                // the add-control helpers in this file treat RectangleF.Empty as "no position
                // given".
                var position = RectangleF.Empty;
                Model.Worksheet workingSheet;

                // Embedded controls are copied to a range the user picks; other controls are
                // copied onto their own sheet (controlSheet) with an empty position.
                if (control.IsEmbeddedInSheet)
                {
                    Model.Range destSel = UserInterface.ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet,
                    helpText: TextResources.GetString("smallmultPickCopyDest"));

                    // A null range means the picker was cancelled, so nothing is copied and
                    // refreshMethod is not called.
                    if(destSel == null)
                    {
                        return null;
                    }

                    try
                    {
                        // Takes the top-left of the picked range and keeps the source shape's
                        // width and height, so the copy matches the original's size; the double
                        // cast unboxes the COM Left/Top values before narrowing to float. E.g. a
                        // range at Left 144, Top 30 with a 300x200 shape gives (144, 30, 300,
                        // 200).
                        position = new RectangleF((float)(double)destSel.ExcelRange.Left, (float)(double)destSel.ExcelRange.Top, control.Shape.Width, control.Shape.Height);
                    }
                    catch
                    {
                        // Any failure while reading range bounds or shape size falls back to
                        // Empty, so the copy still goes ahead on the chosen sheet, just without a
                        // position.
                        position = RectangleF.Empty;
                    }
                    // The picked range can be on another sheet, so the working sheet follows the
                    // selection rather than controlSheet.
                    workingSheet = destSel.Worksheet;
                }
                else
                {
                    workingSheet = controlSheet;
                }

                // copyMethod creates the cloned model and its control; the returned guid is the
                // only link this method has to the new control.
                Guid newControlGuid = copyMethod(control, workingSheet, position);

                // Can be null when no OLE object with that guid exists on the sheet, e.g. when the
                // copy helper skipped control creation on a dashboard sheet.
                TControl controlCopy = workingSheet.GetOleObject<TControl>(c => c.Guid == newControlGuid);
                if (controlCopy is not null)
                {
                    controlCopy.MoveAndSizeEnabled = true;
                    // A second lookup through the resizeable-control interface syncs the new
                    // control's rectangle with its container shape after move/size is enabled.
                    workingSheet.GetOleObject<UserInterface.Controls.Excel.IExcelResizeableControl>(c => c.Guid == newControlGuid)?.UpdateControlRectangleFromContainer();
                }
                // refreshMethod runs even when controlCopy is null, so refresh delegates must
                // tolerate a null control.
                refreshMethod?.Invoke(controlCopy, workingSheet);

                // Returns null both on a cancelled picker and when no new control was found.
                return controlCopy;
            }
        }

        /// <param name="copyMethod">
        /// A function to put the copy into a given sheet.
        /// Given the working sheet and a rect. Return the new chart's guid.
        /// </param>
        /// <param name="refreshMethod">
        /// A method that issues a command to keep everything consistent.
        /// Given the copy control and working sheet.
        /// </param>
        private TControl CopyControls_WPF<TControl>(TControl control, Model.Worksheet controlSheet,
            Func<TControl, Model.Worksheet, RectangleF, Guid> copyMethod,
            Action<TControl, Model.Worksheet> refreshMethod = null)
            where TControl : class, ViewModel.Interfaces.IDataContainer
        {
            // Same flow as the WinForms helper. It differs in three ways: it takes IDataContainer
            // controls, sizes the copy from FloatingObject, and makes refreshMethod optional.
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                Guid newControlGuid;
                Model.Worksheet workingSheet;
                
                var position = RectangleF.Empty;
                if (control.IsEmbeddedInSheet)
                {
                    string helpText;
                    // Viewport controls get their own prompt text key; every other control type
                    // shares the small-multiple prompt key.
                    if (control is ViewModel.Interfaces.IViewport)
                    {
                        helpText = "viewportPickCopyDest";
                    }
                    else
                    {
                        helpText = "smallmultPickCopyDest";
                    }

                    Model.Range destSel = UserInterface.ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, helpText: TextResources.GetString(helpText));

                    if(destSel == null)
                    {
                        return null;
                    }

                    try
                    {
                        // Size comes from the source's FloatingObject; position from the picked
                        // range's top-left, as in the WinForms helper.
                        position = new RectangleF((float)(double)destSel.ExcelRange.Left, (float)(double)destSel.ExcelRange.Top, control.FloatingObject.Width, control.FloatingObject.Height);
                    }
                    catch
                    {
                        // Unreadable bounds fall back to Empty so the copy proceeds without
                        // placement.
                        position = RectangleF.Empty;
                    }
                    workingSheet = destSel.Worksheet;
                }
                else
                {
                    workingSheet = controlSheet;
                }

                newControlGuid = copyMethod(control, workingSheet, position);

                TControl controlCopy = workingSheet.GetOleObject<TControl>(c => c.Guid == newControlGuid);
                if (controlCopy is not null)
                {
                    controlCopy.IsMoveSizeEnabled = true;
                    // Resyncs the control rectangle with its container after move/size is enabled.
                    workingSheet.GetOleObject<UserInterface.Controls.Excel.IExcelResizeableControl>(c => c.Guid == newControlGuid)?.UpdateControlRectangleFromContainer();
                }
                // May be invoked with a null controlCopy, as in the WinForms helper.
                refreshMethod?.Invoke(controlCopy, workingSheet);

                return controlCopy;
            }
        }

        #endregion

        #region Maps

        /// <summary>
        /// Accepts either the WinForms ExcelMap or the WPF MapView as sender; senders of any other
        /// type are ignored. The source sheet is the one the workbook reports as holding the map,
        /// and neither path passes a refresh delegate.
        /// </summary>
        private void OnMapCopy(object sender, EventArgs e)
        {
            if (sender is UserInterface.Controls.Excel.ExcelMap sourceMap)
            {
                CopyControl_WinForms(sourceMap, (Model.Worksheet)((TalmeVio.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForMap(sourceMap.Map),
                    delegate (UserInterface.Controls.Excel.ExcelMap ctl, Model.Worksheet sheet, RectangleF rect) { return CopyMap(ctl.Map, sheet, rect).Guid; }, null);
            }
            else if (sender is MapView mapView)
            {
                CopyControls_WPF(mapView, (Model.Worksheet)((TalmeVio.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForMap(mapView.Map),
                    delegate (MapView ctl, Model.Worksheet sheet, RectangleF rect) { return CopyMap(ctl.Map, sheet, rect).Guid; });
            }
        }

        /// <summary>
        /// Clones the map into the destination workbook and lets MapController adjust the viewport
        /// of the duplicate. The clone is added to the sheet's Maps before its control is created
        /// at destrect, and the map is returned so the caller can use its guid.
        /// </summary>
        private TalmeVio.Model.Map CopyMap(TalmeVio.Model.Map src, Model.Worksheet oDestWS, RectangleF destrect)
        {
            Model.Workbook oWB = oDestWS.Workbook;

            // The clone is made against the destination workbook, which may differ from the
            // source's when the user picked a range on another sheet.
            TalmeVio.Model.Map newMap = src.Clone(oWB); //clone!
            MapController.UpdateNewDuplicatedViewport(oWB, newMap);
            oDestWS.Maps.Add(newMap);

            AddMapControl(oWB, oDestWS, newMap, destrect);

            return newMap;
        }

        /// <summary>
        /// Builds a map whose data source is the current selection, guesses data settings from the
        /// workbook and applies default appearance from the column chart palette. It adds the map
        /// to the active sheet, creates its control, enables move/size and opens the edit form.
        /// </summary>
        internal void InsertMap()
        {
            // Without an active cell there is no selection to bind, so nothing is inserted.
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }
            Model.Worksheet oWS = WorkbookSet.GetWorksheet();
            TalmeVio.Model.Map map = new();
            MapController controller = new MapController(map);
            map.DataSourceType = DataSourceTypes.Range;
            map.DataRange = WorkbookSet.SelectedRange;
            GuessDataSettings(oWS.Workbook, map);
            controller.SetupDefaultAppearance(ChartBuilder.GetColorPalette(SeriesChartType.Column), ChartBuilder.AxisLineColor);
            oWS.Maps.Add(map);

            ViewModel.Interfaces.IMap mapControl = AddMapControl(oWS.Workbook, oWS, map);
            // Move/size is enabled on the OLE object found by the map's guid, a separate lookup
            // from the returned control. If that lookup fails, the edit form is still shown when
            // mapControl exists.
            ViewModel.Interfaces.IMap oleControl = oWS.GetOleObject<ViewModel.Interfaces.IMap>(c => c.Guid == map.Guid);
            if (oleControl is not null)
            {
                oleControl.IsMoveSizeEnabled = true;
            }
            mapControl?.ShowEditForm();
        }
        #endregion

        #region Comment Frames
        /// <summary>
        /// The sender is cast directly to ICommentFrame, so this handler expects only comment frame
        /// controls. The copy delegate ignores its control argument and clones the captured src
        /// model.
        /// </summary>
        private void OnCommentFrameCopy(object sender, EventArgs<Guid> e)
        {
            var commentFrameControl = (ViewModel.Interfaces.ICommentFrame)sender;
            var src = commentFrameControl.CommentFrame;
            Model.Worksheet sheet = (Model.Worksheet)WorkbookSet.GetWorkbook().GetSheetForCommentFrame(src);

            CopyControls_WPF(commentFrameControl, sheet, delegate (ViewModel.Interfaces.ICommentFrame ctl, Model.Worksheet sh, RectangleF rect)
            {
                return CopyCommentFrame(src, sh, rect).Guid;
            },
            delegate (ViewModel.Interfaces.ICommentFrame ctl, Model.Worksheet sh)
            {
                // Null-conditional because CopyControls_WPF passes a null control when no copy
                // control was found.
                ctl?.RefreshComments();
            });
        }

        /// <summary>
        /// Clones the frame with the data engine into the destination workbook and adds it to the
        /// sheet. A control is created only on non-dashboard sheets, so a dashboard copy has no OLE
        /// object and the WPF helper returns null.
        /// </summary>
        private TalmeVio.Model.CommentFrame CopyCommentFrame(TalmeVio.Model.CommentFrame cmtframe, Model.Worksheet oWS, RectangleF rect)
        {
            Model.Workbook oWB = oWS.Workbook;

            TalmeVio.Model.CommentFrame newCmtframe = cmtframe.Clone(WorkbookSet.DataEngine, oWB);//needs to clone!!
            oWS.CommentFrames.Add(newCmtframe);

            if (!oWS.IsDashboard)
            {
                AddCommentFrameControl(oWB, oWS, newCmtframe, rect);
            }

            return newCmtframe;
        }
        #endregion

        #region Treemaps
        /// <summary>
        /// Same pattern as the comment frame copy, but the refresh step refreshes required reports
        /// in the destination sheet's workbook instead of touching the control.
        /// </summary>
        private void OnTreemapCopy(object sender, EventArgs e)
        {
            var treemapControl = (ViewModel.Interfaces.ITreemap)sender;
            var src = treemapControl.Treemap;
            Model.Worksheet sheet = (Model.Worksheet)WorkbookSet.GetWorkbook().GetSheetForTreemap(src);

            CopyControls_WPF(treemapControl, sheet, delegate (ViewModel.Interfaces.ITreemap ctl, Model.Worksheet sh, RectangleF rect)
            {
                return CopyTreeMap(src, sh, rect).Guid;
            },
            delegate (ViewModel.Interfaces.ITreemap ctl, Model.Worksheet sh)
            {
                RefreshRequiredReports(sh.Workbook);
            });
        }

        /// <summary>
        /// Clones the treemap into the destination workbook and makes sure the source's connection
        /// is present there. It updates the duplicate through TreemapController, copies guid-keyed
        /// links to the new guid and adds the clone to the sheet, creating a control only off
        /// dashboards.
        /// </summary>
        private TalmeVio.Model.Treemap CopyTreeMap(TalmeVio.Model.Treemap chart, Model.Worksheet oWS, RectangleF rect)
        {
            Model.Workbook oWB = oWS.Workbook;

            TalmeVio.Model.Treemap newChart = chart.Clone(WorkbookSet.DataEngine, oWB);//needs to clone!!
            // Report takes precedence over Query; the clone's report or query is checked against
            // the source's connection in the destination workbook. With neither set, no connection
            // check is done.
            if (chart.Report is not null)
            {
                this.CheckConnectionIsInWorkbook(oWB, newChart.Report, chart.Report.Connection);
            }
            else if (chart.Query is not null)
            {
                this.CheckConnectionIsInWorkbook(oWB, newChart.Query, chart.Query.Connection);
            }

            TreemapController.UpdateNewDuplicatedChart(oWB, newChart);

            // Links stored under the source treemap's guid in the destination workbook are copied
            // to the clone's guid.
            oWB.CopyLinks(chart.Guid, newChart.Guid);

            oWS.Treemaps.Add(newChart);

            if (!oWS.IsDashboard)
            {
                AddTreemapControl(oWB, oWS, newChart, rect);
            }

            return newChart;
        }

        private void OnTreemapClicked(object sender, EventArgs e)
        {
            var control = (ViewModel.Interfaces.ITreemap)sender;
            // Clicks update the treemap pane only while the task pane is visible.
            if (this.TaskPaneVisible)
            {
                this.UpdateTreemapPane(control, true);
            }
        }

        private void OnTreemapEdited(object sender, EventArgs e)
        {
            // Any treemap edit refreshes the task pane when visible, passing false.
            this.RefreshTaskPaneIfVisible(false);
        }
        #endregion

        #region WidgetContainers

        /// <summary>
        /// A new WidgetContainer is edited in a dialog and is added to the active sheet only when
        /// the dialog returns true. Its control is then placed at the active cell.
        /// </summary>
        internal void InsertWidget()
        {
            Model.Workbook oWB = WorkbookSet.GetWorkbook();
            var oWS = (Model.Worksheet)oWB.ActiveWorksheet;
            Model.Range oSel = WorkbookSet.ActiveCell;
            WidgetContainer widget = new();

            // ShowDialog returns a nullable bool; only true counts as confirmed, so false and null
            // both discard the widget.
            if (FormExtensions.ShowDialog<IWidgetEditor>(f => f.SetContext(widget)) == true)
            {
                oWS.WidgetContainers.Add(widget);
                // A 100x100 control at the active cell's top-left; e.g. a cell at Left 48, Top 15
                // gives (48, 15, 100, 100).
                var button = AddWidgetContainerControl(oWB, oWS, widget, new RectangleF((float)oSel.Left, (float)oSel.Top, 100, 100));
                // Null on dashboard sheets, where the helper inserts into the dashboard and
                // creates no control.
                if (button is not null)
                {
                    button.IsMoveSizeEnabled = true;
                }
            }
        }


        /// <summary>
        /// On dashboard sheets it hands the widget to the dashboard helper and returns null.
        /// Otherwise it resolves a view model from the service provider and hosts it in a WPF
        /// container. It then binds the container to the workbook set, attaches the widget model
        /// and runs the shared setup.
        /// </summary>
        private ViewModel.Interfaces.IWidgetContainer AddWidgetContainerControl(Model.Workbook oWB, Model.Worksheet oSheet,
            WidgetContainer widget, RectangleF oPos)
        {
            ViewModel.Interfaces.IWidgetContainer oCmd = null;
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(widget, oSheet, false);
            }
            else
            {
                oCmd = ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IWidgetContainer>();
                UserInterface.Controls.Excel.IExcelWPFContainer btn = null;
                // An empty position uses the InsertWpf overload that takes only the view model,
                // with no placement, sheet or model.
                if (oPos == RectangleF.Empty)
                {
                    btn = UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(oCmd);
                }
                else
                {
                    btn = UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(oCmd, oPos, oSheet, widget);
                }

                btn.SetObjects(WorkbookSet, oWB);

                oCmd.WidgetContainer = widget;

                SetupWidgetContainerControl(oCmd);
            }

            return oCmd;
        }
        #endregion

        #region Dimension Slicers
        /// <summary>
        /// Checks for a connection and makes sure the format sheet exists with formats updated. It
        /// adds a new slicer list to the active sheet, then opens its editor and places a control
        /// at the active cell when confirmed.
        /// </summary>
        internal void InsertDimensionSlicerList()
        {
            Model.Workbook oWB = WorkbookSet.GetWorkbook();
            var oWS = (Model.Worksheet)oWB.ActiveWorksheet;
            Model.Range oSel = WorkbookSet.ActiveCell;
            DimensionSlicerList list = new();

            CheckHasConnection(true, QueryTypes.Any);

            WorkbookSet.EnsureFormatSheetExists(oWB);
            oWB.UpdateFormats();//update formats if the format sheet has just been added

            // The list is in the sheet's collection while its editor is open; the else branch
            // removes it again so a cancelled insert leaves no entry.
            oWS.DimensionSlicerLists.Add(list);
            if (FormExtensions.ShowDialog<IDimensionSlicerListEditor>(f => f.SetContext(list)) == true)
            {
                // Same 100x100 placement at the active cell as widget insertion.
                var button = AddDimensionSlicerListControl(oWB, oWS, list, new RectangleF((float)oSel.Left, (float)oSel.Top, 100, 100));
                if (button is not null)
                {
                    button.IsMoveSizeEnabled = true;
                }
            }
            else
            {
                oWS.DimensionSlicerLists.Remove(list);
            }
        }


        /// <summary>
        /// Mirrors AddWidgetContainerControl, returning null on dashboards. It additionally
        /// attaches the list as SlicerList and sets the shape's visibility.
        /// </summary>
        private ViewModel.Interfaces.IDimensionSlicerList AddDimensionSlicerListControl(Model.Workbook oWB, Model.Worksheet oSheet,
         DimensionSlicerList oSel, RectangleF oPos)
        {
            ViewModel.Interfaces.IDimensionSlicerList oCmd = null;
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(oSel, oSheet, false);
            }
            else
            {
                oCmd = ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IDimensionSlicerList>();
                UserInterface.Controls.Excel.IExcelWPFContainer btn = null;
                if (oPos == RectangleF.Empty)
                {
                    btn = UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(oCmd);
                }
                else
                {
                    btn = UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(oCmd, oPos, oSheet, oSel);
                }

                btn.SetObjects(WorkbookSet, oWB);

                oCmd.SlicerList = oSel;
                // A list whose Visible flag is false gets a hidden shape.
                btn.ShapeVisible = oSel.Visible;

                SetupDimensionSlicerListControl(oCmd);
            }

            return oCmd;
        }

        /// <summary>
        /// Convenience overload that places the control without a position by passing
        /// RectangleF.Empty.
        /// </summary>
        private ViewModel.Interfaces.IDimensionSlicerList AddDimensionSlicerListControl(Model.Workbook oWB, Model.Worksheet oSheet,
         DimensionSlicerList oSel)
        {
            return AddDimensionSlicerListControl(oWB, oSheet, oSel, RectangleF.Empty);
        }

        internal void InsertDimensionSlicer(TalmeVio.Data.Connection conn = null)
        {
            WorkbookSet.GetWorkbook();
            // Null when there is no active cell, no connection or the editor was not confirmed;
            // nothing is added then.
            DimensionSlicer slicer = CreateDimensionSlicer(conn);
            if (slicer is not null)
            {
                Model.Worksheet oWS = WorkbookSet.ActiveSheet;
                oWS.DimensionSlicers.Add(slicer);
                ViewModel.Interfaces.IDimensionSlicer slicerControl = AddDimensionSlicerControl(WorkbookSet.GetWorkbook(), WorkbookSet.ActiveSheet, slicer);
                if (slicerControl is not null)
                {
                    // After the control exists, it is told the slicer type changed, the sheet is
                    // activated and the non-empty warning is shown, in that order.
                    slicerControl.SlicerTypeChanged();
                    oWS.Activate();
                    slicerControl.ShowNonEmptyWarning();
                }
            }
        }

        /// <summary>
        /// Cancellable add request for workbook-level slicers; e.Cancel ends up true if the source
        /// type dialog is cancelled, no connection is available, or no slicer was created.
        /// </summary>
        private void WorkbookSlicersContainer_SlicerAdd(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DataSourceTypes dataSourceType;
            DimensionSlicer slicer;
            using (var selector = new UserInterface.Forms.QueryTypeSelector(WorkbookSet))
            {
                if (selector.ShowDialog() != DialogResult.OK)
                {
                    e.Cancel = true;
                    return;
                }
                dataSourceType = selector.DataSourceType;
            }

            if (dataSourceType == DataSourceTypes.Range)
            {
                // Range-based slicers use a fresh relational connection of Excel type rather than
                // a stored workbook connection.
                IConnection rangeConnection = new RelationalConnection { Type = RelationalConnectionType.Excel };
                slicer = CreateDimensionSlicer(rangeConnection);
            }
            else
            {
                if (!TryGetConnection(out IConnection connection))
                {
                    e.Cancel = true;
                    return;
                }

                // The cube overload is picked only for the Connection type when the connection is
                // a TalmeVio.Data.Connection. Everything else goes through the IConnection
                // overload.
                if (dataSourceType == DataSourceTypes.Cube && connection is TalmeVio.Data.Connection cubeConnection)
                {
                    slicer = CreateDimensionSlicer(cubeConnection);
                }
                else
                {
                    slicer = CreateDimensionSlicer(connection);
                }
            }

            if (slicer is not null)
            {
                Model.Workbook oWB = WorkbookSet.GetWorkbook();
                // Wraps the slicer with no sheet names; the chained assignments set both the
                // slicer and its wrapper, giving a 50-point vertical height and a 200-point
                // horizontal width.
                WorkbookDimensionSlicer workbookSlicer = new WorkbookDimensionSlicer(slicer, null);
                workbookSlicer.Slicer.Height = workbookSlicer.HeightWhenVertical = 50f;
                workbookSlicer.Slicer.Width = workbookSlicer.WidthWhenHorizontal = 200f;
                // New workbook slicers take their margin from the first existing one by copying
                // its Xml, so every slicer added after the first shares that margin.
                if (oWB.DimensionSlicers.Count > 0)
                {
                    workbookSlicer.Margin.Xml = oWB.DimensionSlicers[0].Margin.Xml;
                }
                oWB.DimensionSlicers.Add(workbookSlicer);
                // Registers the new slicer's refresh formula under the "dimensionslicer" key.
                oWB.SetRefreshFormula("dimensionslicer", slicer);
            }
            e.Cancel = slicer is null;
        }

        /// <summary>
        /// Returns null when there is no active cell or no connection can be found. The editor used
        /// is chosen by UseVueUI, and the result is whatever the editor's Slicer callback assigns.
        /// </summary>
        private DimensionSlicer CreateDimensionSlicer(TalmeVio.Data.Connection oConn = null)
        {
            Model.Workbook oWB = WorkbookSet.GetWorkbook();
            if (WorkbookSet.ActiveCell == null)
            {
                return null;
            }
            if (oConn == null)
            {
                // With no connection passed in, one is obtained through CheckHasConnection; a null
                // result ends the method below.
                oConn = CheckHasConnection(true);
            }
            if (oConn == null)
            {
                return null;
            }

            DimensionSlicer result = null;
            if (FormExtensions.ShowDialog<IDimensionSlicerEditor, IVueDimensionSlicerEditor>(UseVueUI,
                f => f.NewSlicer(oConn, true),
                f => result = f.Slicer) == true)
            {
                // The hidden definitions sheet and format sheet are created, and formats updated,
                // only when the editor was confirmed.
                oWB.CreateHiddenSheet("@@TALMEVIODEFS@@");
                WorkbookSet.EnsureFormatSheetExists(oWB);
                oWB.UpdateFormats();
            }
            return result;
        }

        /// <summary>
        /// Asks for a destination range and returns on cancel. It activates the destination sheet
        /// and range, then copies the slicer there with the source's size at the range's top-left.
        /// </summary>
        internal void CopyDimensionSlicer(DimensionSlicer slicer)
        {
            Model.Range destSel = UserInterface.ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet,
                helpText: TextResources.GetString("SlicerPickCopyDest"));
            if (destSel == null)
            {
                return;
            }
            destSel.Worksheet.Activate();
            destSel.Activate();
            CopySlicer(slicer, destSel.Worksheet, new RectangleF((float)(double)destSel.ExcelRange.Left, (float)(double)destSel.ExcelRange.Top, slicer.Width, slicer.Height));
            destSel.Worksheet.Activate();
        }

        /// <summary>
        /// The controller copies the model onto the sheet (final flag true); the control is created
        /// inside a locale scope, and SlicerChanged runs only when a control was returned.
        /// </summary>
        private DimensionSlicer CopySlicer(DimensionSlicer slicer, Model.Worksheet oSheet, RectangleF position)
        {
            DimensionSlicer newSlicer = new DimensionSlicerController(WorkbookSet.DataEngine, WorkbookSet.GetWorkbook()).CopySlicer(slicer, oSheet, position, true);
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                ViewModel.Interfaces.IDimensionSlicer slicerControl = AddDimensionSlicerControl(WorkbookSet.GetWorkbook(), oSheet, newSlicer, position, false);
                slicerControl?.SlicerChanged();
            }
            return newSlicer;
        }

        /// <summary>
        /// Creates an empty list on the destination sheet, copies the list's settings into it and
        /// copies each member slicer. A single control is then added for the whole list at
        /// position.
        /// </summary>
        private DimensionSlicerList CopySlicerList(DimensionSlicerList slicerList, Model.Worksheet oSheet, RectangleF position)
        {
            DimensionSlicerList newList = new();
            oSheet.DimensionSlicerLists.Add(newList);
            slicerList.CopyTo(newList);

            DimensionSlicerController controller = new DimensionSlicerController(WorkbookSet.DataEngine, WorkbookSet.GetWorkbook());
            // A lazy query over the destination workbook's sheet names; it is evaluated whenever a
            // WorkbookDimensionSlicer enumerates it.
            IEnumerable<string> sheetNames = oSheet.Workbook.Worksheets.Select(sh => sh.Name);
            foreach (WorkbookDimensionSlicer source in slicerList.Slicers)
            {
                // Member slicers are copied at (0, 0) with their own size and the controller flag
                // false, unlike CopySlicer's true, because they sit inside the list's control.
                WorkbookDimensionSlicer copy = new WorkbookDimensionSlicer(
                    controller.CopySlicer(source.Slicer, oSheet, new RectangleF(0, 0, source.Slicer.Width, source.Slicer.Height), false),
                    sheetNames);
                // Copies the wrapper's own settings onto the new wrapper after its slicer is
                // created.
                source.CopyTo(copy);
                newList.Slicers.Add(copy);
            }

            using (ExcelSafeLocale.BeginSafeLocale())
            {
                AddDimensionSlicerListControl(WorkbookSet.GetWorkbook(), oSheet, newList, position);
            }
            return newList;
        }
        #endregion
    }
}
