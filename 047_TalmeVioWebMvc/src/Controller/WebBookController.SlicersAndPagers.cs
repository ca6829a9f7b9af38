/*
 * Turns web-client gestures on a workbook (report hyperlinks, slicer selection and visibility,
 * pager pages, outline grouping, comments, SQL result edits, Power BI filters, widgets and small
 * multiple charts) into changes to Book and its sheets. Many public methods follow one undo
 * pattern: the public entry creates an Action, a private overload captures the current state and
 * adds a Command whose first delegate applies the change and whose second restores it, and
 * ExecuteAndAddAction runs it; the matching Exec methods make the actual change, so both
 * directions share one code path. Slicer changes run through a single pipeline that updates links,
 * dashboard focus and calculation, then lets dependent slicers pick up their new selections. Small
 * multiple charts keep their own undo history in a controller cached per chart, which the
 * book-level undo actions wrap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using SpreadsheetGear;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.Model.Charting;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.SqlArea;
using TalmeVio.Model.Widgets;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Web.Mvc.Model;
using Action = TalmeVio.Controller.Action;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using Filter = TalmeVio.Model.PowerBI.Json.Filter;
using Pager = TalmeVio.Model.Pager;
using Range = TalmeVio.Model.Range;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using DimensionSlicerList = TalmeVio.Web.Mvc.Model.DimensionSlicerList;
using ReportDefinition = TalmeVio.Data.ReportDefinition;
using ParameterCollection = TalmeVio.Web.Mvc.Model.ParameterCollection;
using CellParameter = TalmeVio.Model.CellParameter;

namespace TalmeVio.Web.Mvc.Controller
{
    public partial class WebBookController : UndoableController, IWebBookController
    {
        public void CubeCommentReply(Connection conn, Grid grd, Range cell, int commentID, string commentHtml, Model.CubeComments.Attachment[] attachments, string context = "")
        {
            // Builds a reply to an existing cube comment and stores it at once; no Action is
            // created, so the reply is not undoable here. The reply inherits its parent's members,
            // so it is filed against the same cube cells.
            CubeCommentController commentController = new CubeCommentController(DataEngine, Book);
            CubeComment comment = commentController.ReadHtml(commentHtml);
            comment.ParentCommentID = commentID;
            comment.Context = context;
            TalmeVio.Web.Repository.Repository repository = new TalmeVio.Web.Repository.Repository(Book, null);
            CubeComment parentComment = repository.GetCubeComment(commentID);
            // The unique names are worked out from the parent's members before they are copied
            // into the reply, and are passed to the store together with the reply.
            List<Tuple<string, string, int>> uniqueNames = commentController.GetParentMembers(conn, parentComment.Members);
            comment.Members.AddRange(parentComment.Members);
            commentController.FixupGridComments(conn, new CubeComment[] { comment });
            repository.AddCubeComment(Book.CommentsKeyToUse, comment, uniqueNames);
            // Attachments are linked using comment.CommentID as it reads after AddCubeComment, so
            // this step has to follow the store.
            AddAttachmentsToComment(repository, comment.CommentID, attachments);
            // Reports the change on the given grid and cell so the comment display can be
            // refreshed.
            CommentChanged(conn, grd, cell);
        }

        public void HyperLinkToReport(string SheetName, int X, int Y, string Text, string ReportPath, Dictionary<string, string> Parameters)
        {
            string description = "Hyperlink to Report";

            Action action = CreateAction(description);
            HyperLinkToReport(SheetName, X, Y, Text, ReportPath, Parameters, action);
            ExecuteAndAddAction(action);
        }

        private void HyperLinkToReport(string SheetName, int X, int Y, string Text, string ReportPath, Dictionary<string, string> Parameters, Action action)
        {
            // Cells takes the row first, so Y is the row and X the column.
            IRange cell = Book.Workbook.Worksheets[SheetName].Cells[Y, X];

            // Only the first existing hyperlink is remembered for undo, while the Exec method
            // deletes every hyperlink on the cell.
            string OldUrl = cell.Hyperlinks.Count == 0 ? null : cell.Hyperlinks[0].Address;
            string OldText = cell.Text;
            // An empty report path gives a null URL, so running the command only removes the
            // cell's link; the report URL is built once here, using the window DPI and the
            // parameters.
            string Url = string.IsNullOrEmpty(ReportPath) ? null : Context.GenerateReportUrl(ReportPath, Book.WindowInfo.Dpi, Parameters);

            Command command = new Command(delegate
            {
                HyperLinkToReportExec(SheetName, X, Y, Text, Url);
            }, delegate
            {
                // Undo writes back the old text and first URL; when the cell had no link, OldUrl
                // is null and undo leaves the cell with no hyperlink.
                HyperLinkToReportExec(SheetName, X, Y, OldText, OldUrl);
            });

            action.Commands.Add(command);
        }


        private void HyperLinkToReportExec(string SheetName, int X, int Y, string Text, string Url)
        {
            IRange cell = Book.Workbook.Worksheets[SheetName].Cells[Y, X];
            // Existing links are always cleared first, so applying twice never stacks two
            // hyperlinks on one cell.
            cell.Hyperlinks.Delete();
            if (!string.IsNullOrEmpty(Url))
            {
                cell.Hyperlinks.Add(cell, Url, null, null, Text);
            }

        }

        public void DimensionSlicerChanged(DimensionSlicer slicer)
        {
            // Re-applies the slicer's current selection without writing it back
            // (UpdateSlicerSelections is false), which runs only the recalculation and link
            // pipeline.
            DimensionSlicerChanged(slicer, slicer.MembersSelected, slicer.MembersSelectedCaptionOverride, false);
        }

        public void DimensionSlicerChanged(DimensionSlicer slicer, IList<string > SelectedMembers, string captionOverride)
        {
            // Writes the given members and caption override into the slicer before the pipeline
            // runs.
            DimensionSlicerChanged(slicer, SelectedMembers, captionOverride, true);            
        }

        private void DimensionSlicerChanged(DimensionSlicer slicer, IList<string> SelectedMembers, string captionOverride, bool UpdateSlicerSelections)
        {
            string description = "Slicer Changed";

            Action action = CreateAction(description);

            // Date slicer members are turned into OLE Automation date strings before the command
            // captures them, so redo always uses the converted values.
            if (slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
            {
                SelectedMembers = SelectedMembers.Select(ConvertStringToOleDate).ToList();
            }

            DimensionSlicerChanged(slicer, SelectedMembers, captionOverride, UpdateSlicerSelections, action);
            ExecuteAndAddAction(action);
        }

        private string ConvertStringToOleDate(string dt)
        {

            // A number inside the range DateTime can represent is taken to be an OLE date already
            // and is returned unchanged, for example "45000".
            if (double.TryParse(dt, out double result))
            {
                if (result <= DateTime.MaxValue.ToOADate() && result >= DateTime.MinValue.ToOADate())
                {
                    return dt;
                }
            }            
            // Any other string is parsed as a date in the invariant culture and returned as its
            // OLE date number, also formatted invariantly so the decimal separator is a dot; a
            // string that is neither an in-range number nor a date makes DateTime.Parse throw a
            // FormatException.
            return DateTime.Parse(dt, CultureInfo.InvariantCulture).ToOADate().ToString(CultureInfo.InvariantCulture);
        }

       

        private void DimensionSlicerChanged(DimensionSlicer slicer, IList<string> SelectedMembers, string captionOverride, bool UpdateSlicerSelections, Action action)
        {
            // The current selection is copied into a new list before the command runs, so
            // SetMembersSelected cannot change the values that undo will restore.
            List<string> oldMembers = new List<string>();
            oldMembers.AddRange(slicer.MembersSelected);
            string oldCapOverride = slicer.MembersSelectedCaptionOverride;

            Command command = new Command(
                delegate
                {
                    // Redo and undo pass the same UpdateSlicerSelections flag, so an undo of the
                    // re-apply-only overload again leaves the selection alone and only
                    // recalculates.
                    DimensionSlicerChangedExec(slicer, SelectedMembers, captionOverride, UpdateSlicerSelections);
                },
                delegate
                {
                    DimensionSlicerChangedExec(slicer, oldMembers, oldCapOverride, UpdateSlicerSelections);
                }
               );

            action.Commands.Add(command);
        }

        private void DimensionSlicerChangedExec(DimensionSlicer slicer, IList<string> SelectedMembers, string captionOverride, bool UpdateSlicerSelections)
        {
            if (UpdateSlicerSelections)
            {
                slicer.SetMembersSelected(SelectedMembers);

                // The caption override is stored only for tabular-tree or cube slicers; other
                // slicers keep their existing override.
                if (slicer.CanUseTabularTree || slicer.DataSourceType == DataSourceTypes.Cube)
                {
                    slicer.MembersSelectedCaptionOverride = captionOverride;
                }
            }

            DimensionSlicerSelectedMembersChanged(slicer);
        }

        private void DimensionSlicerSelectedMembersChanged(DimensionSlicer slicer)
        {
            // The immediate variant runs the spreadsheet update at once.
            DimensionSlicerSelectedMembersChanged(slicer, delegate(System.Action a)
                                                              {
                                                                  a();
                                                              });
        }
    
        private void DimensionSlicerEnabledChangedDuringCalculate(DimensionSlicer slicer)
        {
            // During a calculation the spreadsheet update is queued on Book.PostCalculateActions
            // instead of run; while those queued actions are already executing, nothing is queued,
            // so a post-calculate action cannot add another behind itself.
            DimensionSlicerSelectedMembersChanged(slicer, delegate(System.Action a)
                                                              {
                                                                  if(Book.PostCalculateActions.Executing) { return; }
                                                                  Book.PostCalculateActions.Add(delegate {a(); return true; });
                                                              });
        }


        private void DimensionSlicerSelectedMembersChanged(DimensionSlicer slicer, Action<System.Action> updateSpreadsheet)
        {
            // Order matters: links that depend on the new selection (result links for Tm1Report
            // slicers, then custom member selection links) are applied before any calculation
            // reads them.
            if (slicer.DataSourceType == DataSourceTypes.Tm1Report)
            {
                Book.ApplyResultLinks(slicer);
            }

            Book.ApplyCustomMemberSelectionLinks(slicer);

            // Moves dashboard focus to the slicer before calculating.
            ObjectSelectionChanged(slicer);

            DimensionSlicerController ctrl = new DimensionSlicerController(DataEngine, Book);

            // A recalculation is needed only when the slicer writes its selection somewhere,
            // either to an output range or to an Excel name.
            if (slicer.OutputRange != null || slicer.ExcelName != null)
            {
                updateSpreadsheet(delegate
                {
                    Book.WebCalculate(slicer, slicer.ExecuteSlicerCriteria);
                    // After the calculation other slicers may read new values from their output
                    // ranges, so they are re-checked at once.
                    EvaluateSlicers();
                });
            }

            // Runs last, so the range is activated after links and calculation reflect the new
            // selection.
            ActivateRange(slicer.ActivateRangeOnSelection);
        }

        /// <summary>
        /// After a calculation, slicers whose output range now holds a different selection take
        /// it up and are marked changed.
        /// </summary>
        private void EvaluateSlicers()
        {
            // Changes are reported through Book.DimensionSlicerChanged, not through this
            // controller's undoable DimensionSlicerChanged, so these follow-on updates add no
            // Actions of their own.
            foreach (WebSheet sheet in Book.Worksheets)
                foreach (DimensionSlicer slicer in sheet.AllDimensionSlicers)
                    if (slicer.UpdateSelectionFromOutputRange(DataEngine))
                        Book.DimensionSlicerChanged(slicer);
        }

        private void ActivateRange(Range rng)
        { 
            if (rng != null)
            {
                // Calculates first so the hyperlink at the target cell is evaluated against
                // current values before it is activated.
                Book.Calculate();

                HyperLinkActivate(rng.Worksheet.Name, rng.Column, rng.Row);
                if (Book.LastActionInfo.XL3LinkClickInfo != null)
                {
                    // Marks an XL3 link click as already handled on the server, when the last
                    // action recorded one.
                    Book.LastActionInfo.XL3LinkClickInfo.ActivatedOnServer = true;
                }
            }
        }

        public void DimensionSlicerToggleEnabled(DimensionSlicer slicer)
        {
            string description = "Slicer Enabled Toggled";

            Action action = CreateAction(description);
            DimensionSlicerToggleEnabled(slicer, action);
            ExecuteAndAddAction(action);
        }

        private void DimensionSlicerToggleEnabled(DimensionSlicer slicer, Action action)
        {
            // The old state is read once when the Action is built; redo always sets its negation
            // and undo always sets it back, so replaying never flips the value twice.
            bool oldEnabled = slicer.Enabled;

            Command command = new Command(delegate
            {
                DimensionSlicerToggleEnabledExec(slicer, !oldEnabled);
            }, delegate
            {
                DimensionSlicerToggleEnabledExec(slicer, oldEnabled);
            });

            action.Commands.Add(command);
        }

        private void DimensionSlicerToggleEnabledExec(DimensionSlicer slicer, bool enabled)
        {
            slicer.Enabled = enabled;
            // Enabling or disabling changes what the slicer contributes, so the whole
            // selected-members pipeline is rerun.
            DimensionSlicerSelectedMembersChanged(slicer);
        }

        public void DimensionSlicerListSlicersVisibleChanged(DimensionSlicerList slicerlist, int[] visibleIndexes)
        {
            string description = "Slicer List Visibility Changed";

            Action action = CreateAction(description);

            DimensionSlicerListSlicersVisibleChanged(slicerlist, visibleIndexes, action);

            ExecuteAndAddAction(action);
        }

        public void DimensionSlicerListSlicersVisibleChanged(DimensionSlicerList slicerlist, int[] visibleIndexes, Action action)
        {
            // Records the indexes of the slicers that are visible now; for example, visibility
            // flags true, false, true give the array 0, 2.
            int[] oldvis = slicerlist.Slicers.Select((s, i) => s.Slicer.Visible ? i : -1).Where(i => i >= 0).ToArray();

            Command command = new Command(delegate()
            {
                DimensionSlicerListSlicersVisibleChangedExec(slicerlist, visibleIndexes);
            }, delegate()
            {
                DimensionSlicerListSlicersVisibleChangedExec(slicerlist, oldvis);
            });

            action.Commands.Add(command);
        }
    
        private void DimensionSlicerListSlicersVisibleChangedExec(DimensionSlicerList slicerlist, int[] visibleIndexes)
        {
            for (int i=0; i < slicerlist.Slicers.Count; i++)
            {
                // Each slicer is shown only if its index is in the array, so every slicer not
                // listed is hidden and indexes outside the list's range are ignored.
                slicerlist.Slicers[i].Slicer.Visible = visibleIndexes.Contains(i);
            }
        }

        public void SetPagerPage(Pager pager, int page)
        {
            Action action = CreateAction("Page to " + page);
            SetPagerPage(pager, page, action);
            ExecuteAndAddAction(action);
        }

        public void ShiftPagerPage(Pager pager, string mode)
        {
            int newPage;

            // Modes map to zero-based pages; for example, with CurrentPage 2 and PageCount 5,
            // "prev" gives 1, "next" 3 and "last" 4.
            switch (mode)
            {
                case "first":
                    newPage = 0;
                    break;

                case "prev":
                    newPage = pager.CurrentPage - 1;
                    break;

                case "next":
                    newPage = pager.CurrentPage + 1;
                    break;

                case "last":
                    newPage = pager.PageCount - 1;
                    break;

                default:
                    // Any other mode string throws before anything changes.
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
            // The page is not clamped here, so "prev" from page 0 passes -1 on; the call goes
            // through the public SetPagerPage and so creates its own undoable "Page to" Action.
            SetPagerPage(pager, newPage);
        }

        private void SetPagerPage(Pager pager, int page, Action action)
        {
            int oldPage = pager.CurrentPage;

            Command command = new Command(delegate
            {
                SetPagerPageExec(pager, page);
            }, delegate
            {
                SetPagerPageExec(pager, oldPage);
            });

            action.Commands.Add(command);
        }

        private void SetPagerPageExec(Pager pager, int page)
        {
            // The page number is set before OutputCells writes that page to the sheet, and the
            // report is refreshed last, after the cells hold the new page.
            pager.CurrentPage = page;
            ((Model.Pager)pager).OutputCells();
            Book.RefreshReportFromPaging(pager);
        }

        public void ToggleGrouping(ReportDefinition.Axes axis, int index)
        {
            // The label names a column by its letter and a row by its 1-based number; for example,
            // row index 2 gives "Toggle grouping 3".
            Action action = CreateAction("Toggle grouping " + (axis == ReportDefinition.Axes.Columns ? TalmeVio.SpreadsheetCommon.ColumnLetter(index) : (index + 1).ToString()));
            ToggleGrouping(axis, index, action);
            ExecuteAndAddAction(action);
        }

        private void ToggleGrouping(ReportDefinition.Axes axis, int index, Action action)
        {
            Command command = new Command(delegate()
            {
                ToggleGroupingExec(axis, index);
            }, delegate()
            {
                // Undo runs the same toggle, because toggling a group's visibility twice brings
                // back its earlier state.
                ToggleGroupingExec(axis, index);
            });

            action.Commands.Add(command);
        }

        private void ToggleGroupingExec(ReportDefinition.Axes axis, int index)
        {
            WebSheet ws = Book.ActiveWebSheet;
            if (axis == ReportDefinition.Axes.Columns) 
            {
                ws.ToggleColumnGroupingVisibility(index);
            }
            else
            {
                ws.ToggleRowGroupingVisibility(index);
            }
        }

        public void ShowGroupingLevel(ReportDefinition.Axes axis, int level)
        {
            // The level is zero-based in the call and shown 1-based in the label, so level 0 reads
            // "Show grouping level 1".
            Action action = CreateAction("Show grouping level " + (level + 1));
            ShowGroupingLevel(axis, level, action);
            ExecuteAndAddAction(action);
        }

        private void ShowGroupingLevel(ReportDefinition.Axes axis, int level, Action action)
        {
            Command command = new Command(delegate()
            {
                ShowGroupingLevelExec(axis, level);
            }, delegate()
            {
                ShowGroupingLevelExec(axis, level);
            });

            action.Commands.Add(command);
        }

        private void ShowGroupingLevelExec(ReportDefinition.Axes axis, int level)
        {
            // The level becomes 1-based for the outline call, and the value for the other axis is
            // 0; for example, level 1 on the column axis gives 2 and 0.
            int rowLevel = axis == ReportDefinition.Axes.Columns ? level + 1 : 0;
            int colLevel = axis == ReportDefinition.Axes.Columns ? 0 : level + 1;

            Book.ActiveWebSheet.Worksheet.Outline.ShowLevels(colLevel, rowLevel);
        }

        public void BookCommentAdd(string type, string text)
        {
            var repository = new TalmeVio.Web.Repository.Repository(Book, null);
            // "all" stores the comment against the workbook file only; "sheet" also stores the
            // active sheet's name and its current parameter values; any other type stores nothing.
            switch (type)
            {
                case "all":
                    repository.AddWorkbookComment(Book.FilePath, text);
                    break;

                case "sheet":
                    Tuple<string, object>[] parameters = new WorkbookCommentController(Book).GetParameters(Book.ActiveWorksheet);
                    repository.AddWorkbookComment(Book.FilePath, Book.ActiveWorksheet.Name, parameters, text);
                    break;
            }
        }

        public void BookCommentActivate(int commentId)
        {
            var repository = new TalmeVio.Web.Repository.Repository(Book, null);
            WorkbookComment comment = repository.GetComment(commentId);
            // Stored parameters are re-applied first, with each address evaluated on the sheet
            // that is active at the time of the call and each value converted to a string (null
            // stays null).
            if (comment.Parameters != null && comment.Parameters.Length > 0)
            {
                ParameterCollection pc = new ParameterCollection();
                foreach (Tuple<string, object> str in comment.Parameters)
                {
                    pc.Add(new CellParameter(null, Book.ActiveWorksheet.EvaluateRange(str.Item1)) { Value = str.Item2 == null ? null : str.Item2.ToString() });
                }
                ApplyParameters(pc, false);
            }

            // Switches to the comment's sheet after the parameters are applied; a comment with no
            // sheet leaves the active sheet as it is.
            if (!string.IsNullOrEmpty(comment.Sheet))
            {
                SheetActivate(comment.Sheet);
            }
        }

        public void WriteToSQLArea(IRange ssgCell)
        {
            // Maps the SpreadsheetGear cell onto the model's sheet and cell, so the lookup below
            // can compare worksheets and locations.
            Range cell = Book.Worksheets[ssgCell.Worksheet.Name].Cells[ssgCell.Row, ssgCell.Column];
            WriteToSQLArea(cell);
        }

        private void WriteToSQLArea(Range cell)
        {
            // Takes the first SQL area that handles updates and whose valid output range on the
            // same sheet contains the cell; an edit outside every such area is ignored.
            SqlArea sqlArea = Book.SQLAreas.FirstOrDefault(a =>
                a.HandleUpdates
                && (a.OutputRange?.IsValid ?? false)
                && a.OutputRange.Worksheet == cell.Worksheet
                && a.OutputRange.ContainsPoint(cell.Location));

            if (sqlArea != null)
            {
                // The edit is always passed on; the permission only decides whether the controller
                // is told to save it.
                bool saveUpdates = (Book.Permissions.IsAllowed[BookPermissions.SQLResultAreaCanHandleUpdates] == PermissionAllowed.Allowed);
                var controller = new TalmeVio.Controller.SQLAreaController(sqlArea);
                controller.ValueChanged(cell, saveUpdates);
            }
        }

        private void ObjectSelectionChanged(IGuidObject obj)
        {
            // Selection only matters on dashboard sheets; elsewhere nothing happens.
            if (Book.ActiveWebSheet.IsDashboard)
            {
                DashboardItem dbi;
                if (obj is Grid)
                {
                    // A grid is matched through the dashboard item that links to it, while any
                    // other object is looked up by its Guid.
                    dbi = Book.ActiveWebSheet.Dashboard.Items.Find(dbi2 => (dbi2.LinkedReport == obj));
                }
                else
                {
                    dbi = Book.ActiveWebSheet.Dashboard.Items[obj.Guid];
                }

                if (dbi != null)
                {
                    Book.ActiveWebSheet.Dashboard.ControlActivated(dbi);

                    // Widget containers skip the widget controller's notification; other controls
                    // have it called after the dashboard has recorded the activation.
                    if (!(obj is WidgetContainer))
                    {
                        WidgetController wc = new WidgetController(Book);
                        wc.DashboardControlActivated(Book.ActiveWebSheet, dbi);
                    }
                }
            }
        }

        public void PowerBIOutputChanged(DisplayObject obj, Filter[] filters)
        {
            bool okToCalculate;
            PowerBIController c = new PowerBIController(Book, obj);

            // The controller writes the filters into the object's outputs and reports whether the
            // change may be calculated.
            c.OutputFilters(filters, out okToCalculate);

            if (okToCalculate)
            {
                foreach (Output output in obj.Outputs)
                {
                    // Each output range is then raised as changed, so cells that depend on the
                    // outputs are recalculated.
                    OnAfterRangeChanged(output.Range);
                }
            }
        }

        public void WidgetChanged(WidgetContainer wc, string data)
        {
            WidgetController wcController = new WidgetController(Book, wc);
            wcController.WidgetChanged(data);
            // The widget's data is applied before dashboard focus moves to it.
            ObjectSelectionChanged(wc);
        }

        public List<Dictionary<string, string>> MatchAndApplyScriptParameters(List<Dictionary<string, string>> parameterDefs, List<TalmeVio.Model.TM1.TI.Parameter> parameterValues)
        {
            // Values are written into the result of CloneMetadata, and that result is returned.
            List<Dictionary<string, string>> parameters = DataEngine.CloneMetadata(parameterDefs);
            // If any value carries a name, every definition is matched by name; for example, a
            // value named "B" holding 5 sets B's SCRIPTPARAM_VALUE to "5". Named values that match
            // no definition, and unnamed values in this mode, are ignored.
            if (parameterValues.Any(p => p.Name != null))
            {
                foreach (var p in parameters)
                {
                    string paramName = p["SCRIPTPARAM_NAME"];
                    var parameterValue = parameterValues.FirstOrDefault(pv => pv.Name == paramName);
                    if (parameterValue != null && parameterValue.Value != null)
                    {
                        p["SCRIPTPARAM_VALUE"] = GetStringValue(parameterValue.Value);
                    }
                }
            }
            else
            {
                // With no names at all, values match by position up to the shorter list; for
                // example, three definitions and two values fill the first two and leave the third
                // unchanged.
                for (int i = 0; i < parameters.Count && i < parameterValues.Count; i++)
                {
                    // A null value leaves that definition's existing value in place.
                    if (parameterValues[i].Value != null)
                    {
                        parameters[i]["SCRIPTPARAM_VALUE"] = GetStringValue(parameterValues[i].Value);
                    }
                }
            }

            return parameters;
        }

        static string GetStringValue(object o)
        {
            if (o is IConvertible c)
            {
                // IConvertible values are formatted in the invariant culture, so 1.5 always
                // becomes "1.5" whatever the server culture is.
                return c.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return o.ToString();
            }
        }

        public object[] GetGridPicklistValues(Guid GridID, int x, int y)
        {
            Grid grid = Book.FindGrid(GridID);
            Worksheet sheet = Book.Worksheets.First(s => s.Grids.Contains(grid));
            Point origin = grid.GetDataOrigin();
            // The x and y arguments are relative to the grid's data origin; for example, an origin
            // at column 3, row 5 with x 1 and y 2 reads the cell at row 7, column 4.
            Range r = sheet.Cells[origin.Y + y, origin.X + x];
            GridController c = new GridController(DataEngine, Book, grid);
            c.SetupPicklist(r);
            // Returns null when setting up the picklist leaves the cell with no validation.
            if (!r.HasValidation)
                return null;
            // The picklist comes from the validation formula's source range. Every cell is read,
            // row by row, so the value count is the total element count. For example, a 3x1
            // range gives 3 values.
            object[,] values = sheet.EvaluateRange(r.Validation.Formula1.TrimStart('=')).ValueArray;
            object[] res = new object[values.Length];
            // ValueArray may not be zero-based, so its lower bounds are added to every index.
            int iLower0 = values.GetLowerBound(0);
            int iLower1 = values.GetLowerBound(1);
            int iCols = values.GetLength(1);
            for (int i = 0; i < res.Length; i++)
            {
                // Each flat index is split into a row and a column; in a 2-row, 3-column range, i
                // 4 gives row 4 / 3 = 1 and column 4 % 3 = 1.
                res[i] = values[iLower0 + i / iCols, iLower1 + i % iCols];
            }
            return res;
        }

        public void EditSUBNM(string sheetName, int x, int y, string member)
        {
            Range cell = Book.Worksheets[sheetName].Cells[y, x];
            // Reads the SUBNM settings of the cell and changes only the selection, so all other
            // arguments of the formula are written back as they were.
            TalmeVio.Controller.FormulaController.TM1FormulaController.SUBNMInfo info = Book.FuncRuntime.Queries.FormulaController.TM1.GetSUBNMInfo(cell);
            info.Selection = member;
            Book.FuncRuntime.Queries.FormulaController.TM1.SetSUBNM(cell, info);
        }

        SmallMultipleChartController GetController(SmallMultipleChart smc)
        {
            // The dictionary is created on first use, and one controller is kept per chart so that
            // chart's undo and redo history survives between calls.
            if (_smallmultipleControllers == null)
            {
                _smallmultipleControllers = new Dictionary<SmallMultipleChart, SmallMultipleChartController>();
            }
            SmallMultipleChartController ctrl;
            if (!_smallmultipleControllers.TryGetValue(smc, out ctrl))
            {
                ctrl = new SmallMultipleChartController(DataEngine, Book, smc);
                _smallmultipleControllers.Add(smc, ctrl);
            }
            return ctrl;
        }

        public void SmallMultipleUndoState(SmallMultipleChart smc, out bool CanUndo, out bool CanRedo)
        {
            SmallMultipleChartController ctrl;
            // Reports false for both when no controller has been made for the chart yet, rather
            // than creating one.
            if (_smallmultipleControllers == null || !_smallmultipleControllers.TryGetValue(smc, out ctrl))
            {
                CanUndo = CanRedo = false;
                return;
            }

            // Each flag is true when its list is non-null and non-empty.
            ctrl.GetActionDescriptions(out string[] undos, out string[] redos);
            CanUndo = (undos != null && undos.Length > 0);
            CanRedo = (redos != null && redos.Length > 0);
        }

        protected void OnBeforeSmallMultipleChartChanged(SmallMultipleChart chart)
        {

        }
        protected void OnAfterSmallMultipleChartChanged(SmallMultipleChart chart)
        {
            // Tells the book that the chart has changed, after each controller change.
            Book.SmallMultipleChartChanged(chart);
        }

        public void SmallMultipleUndo(SmallMultipleChart chart)
        {
            SmallMultipleChartController ctrl = GetController(chart);
            Action action = CreateAction("Undo SmallMultipleChart");
            // Running the book-level action undoes one step in the chart's own history, and
            // undoing it redoes that step, so the two histories stay in step.
            Command c = new Command(delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            }
            , delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Redo();
                OnAfterSmallMultipleChartChanged(chart);
            });

            action.Commands.Add(c);
            ExecuteAndAddAction(action);
        }


        public void SmallMultipleRedo(SmallMultipleChart chart)
        {
            SmallMultipleChartController ctrl = GetController(chart);

            Action action = CreateAction("Redo SmallMultipleChart");
            // The mirror of SmallMultipleUndo: running redoes a chart step and undoing it undoes
            // that step again.
            Command c = new Command(delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Redo();
                OnAfterSmallMultipleChartChanged(chart);
            }
            , delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });

            action.Commands.Add(c);
            ExecuteAndAddAction(action);

        }

        public void SmallMultipleClearSelections(SmallMultipleChart chart)
        {
            Action action = CreateAction("SmallMultipleClearSelections");

            // Highlights are cleared in the controller before an empty member list is written to
            // the output cells.
            GetController(chart).ClearHighlightDataPoints();
            SmallMultipleOutputCells(chart, new List<GridMemberCell> { }, action);
            // The action is run at once with action.Execute, and SmallMultipleAfterHighlight runs
            // after the cells are written.
            action.Execute();
            SmallMultipleAfterHighlight(chart);
        }

        public void SmallMultipleSetChartType(SmallMultipleChart chart, SeriesChartType sct, MarkerStyle ms, MarkerStyleEx msx, SmallMultipleChart.CustomChartTypes cct)
        {
            OnBeforeSmallMultipleChartChanged(chart);
            // The chart type is always set on the primary axis, with no map plot type and no chart
            // definitions, and the book is notified after the change.
            GetController(chart).SetChartType(cct, sct, ms, msx, AxisType.Primary, SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.None, ChartDefs.None);
            OnAfterSmallMultipleChartChanged(chart);
        }
    }
}
