/*
 * Drives user interactions on a web workbook: drilling tables up and down, reacting to edited
 * cells, applying incoming parameters, managing saved parameter sets called aspects, and following
 * links from images, viewport overlays, dashboard buttons and labels. Most interactions build an
 * Action of Commands, each holding a do and an undo delegate, and pass it to ExecuteAndAddAction
 * so the step can be undone. The constructor subscribes to events on the Book and its function
 * runtime, and Dispose removes them before closing the book. When parameters are applied while a
 * workbook is opening, slicer refreshes are stored in _connReadyTasks and run later by
 * ConnectionsReady.
 */
using System; 
using System.Linq;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Xml; 
using System.Drawing;
using SpreadsheetGear;
using ContextModel = TalmeVio.Web.Mvc.Model;
using ManagerModel = TalmeVio.Web.Mvc.Model;
using System.Web;
using System.Text;
using System.Web.UI.DataVisualization.Charting;
using System.Web.UI;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Controller;
using TalmeVio.Model.PowerBI;
using TalmeVio.Extensions;

namespace TalmeVio.Web.Mvc.Controller
{  
    using Model = TalmeVio.Model;
    using Action = TalmeVio.Controller.Action;

    public partial class WebBookController : UndoableController, IWebBookController
    { 
        /// <summary>
        /// Queues a drill-down whose undo drills the same column back up; y only matters going
        /// down, because the undo needs only the column.
        /// </summary>
        void TableDrillDown(Model.Table tbl, int x, int y, Action action)
        {
            Command cmd = new Command(() => this.TableDrillDownExec(tbl, x, y), () => this.TableDrillUpExec(tbl, x));
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// x and y are offsets inside the table's DataArea. With DataArea at X=2, Y=5 and x=1, y=3,
        /// the target cell is ws.Cells[8, 3]. OnBeforeTableChanged runs before the attempt, but
        /// OnAfterTableChanged runs only when the drill succeeds.
        /// </summary>
        void TableDrillDownExec(Model.Table tbl, int x, int y)
        {
            TableController tblController = CreateTableController(tbl);
            Model.Worksheet ws = Book.GetSheetForTable(tbl);
            Rectangle rect = tbl.DataArea;
            Model.Range rng = ws.Cells[rect.Y + y, rect.X + x];

            int renderOffsetX = x;
            if (tbl.Query is TalmeVio.Data.TabularDefinition.TabularReport tabularReport)
            {
                // Maps the rendered column to an index into SelectColumns; the result can be -1 or
                // past the end, which the bounds check below filters out.
                tblController.AdjustColumnFromRender(ref renderOffsetX);

                if (renderOffsetX > -1 && renderOffsetX < tabularReport.SelectColumns.Count)
                {
                    this.OnBeforeTableChanged(tbl);
                    if (tblController.TryDrillColumn(tabularReport.SelectColumns[renderOffsetX], rng))
                    {
                        this.OnAfterTableChanged(tbl);
                    }
                }
            }
            else 
            {
                // For queries that are not tabular reports, the render offset is used unadjusted
                // as the spreadsheet column index.
                TalmeVio.Data.Access.RowsetColumn column = tbl.SpreadsheetColumns[renderOffsetX];
                if (tblController.CanDrillColumn(column))
                {
                    this.OnBeforeTableChanged(tbl);
                    if (tblController.TryDrillDimension(column, rng))
                    {
                        this.OnAfterTableChanged(tbl);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the drill-up in its own Action, then executes it and records it in the undo
        /// history.
        /// </summary>
        public void TableDrillUp(Model.Table tbl, int x)
        {
            Action action = CreateAction("TableDrillDown " + x.ToString());
            TableDrillUp(tbl, x, action);
            ExecuteAndAddAction(action);
        }

        void TableDrillUp(Model.Table tbl, int x, Action action)
        {
            // The undo step is an empty delegate, so undoing this action leaves the drill state as
            // it is.
            Command cmd = new Command(() => this.TableDrillUpExec(tbl, x), () => { });
            action.Commands.Add(cmd);
        }

        void TableDrillUpExec(Model.Table tbl, int x)
        {
            TableController tblController = CreateTableController(tbl);

            int renderOffsetX = x;
            // Direct cast: this path expects a tabular report query and throws
            // InvalidCastException for any other query type.
            TalmeVio.Data.TabularDefinition.TabularReport tabularReport = (TalmeVio.Data.TabularDefinition.TabularReport)tbl.Query;
            tblController.AdjustColumnFromRender(ref renderOffsetX);
            if (renderOffsetX > -1 && renderOffsetX < tabularReport.SelectColumns.Count)
            {
                this.OnBeforeTableChanged(tbl);
                if (tblController.TryDrillColumnUp(tabularReport.SelectColumns[renderOffsetX]))
                {
                    this.OnAfterTableChanged(tbl);
                }
            }
        }

        public event EventHandler<UIMessage> Message;
        public void AddMessage(UIMessage message)
        {
            OnMessage(message);
        }
        protected void OnMessage(LoggedException.ExceptionSeverity sev, string Text)
        {
            OnMessage(new UIMessage(sev, Text));
        }
        protected void OnMessage(UIMessage message)
        {
            // With no subscribers the message is simply dropped.
            if (Message != null)
            {
                Message(this, message);
            }
        }

        public IContext Context
        {
            get
            {
                return m_Context;
            }
            set
            {
                m_Context = value;
            }
        }
        /// <summary>
        /// Gets the DataEngine
        /// </summary>
        public TalmeVio.Data.DataEngine DataEngine
        {
            get { return Context.DataEngine; }
        }

        /// <summary>
        /// The event subscriptions made here reference m_Book, so changing Book afterwards does not
        /// move them to the new book.
        /// </summary>
        public WebBookController(ManagerModel.WebBook book)
        {
            m_Book = book;   
            _connReadyTasks = new ConnectionsReadyTasks(); 

            AttachEvents();
        }
        public ManagerModel.WebBook Book
        {
            get
            {
                return m_Book;
            }
            set
            {
                m_Book = value;
            }
        }
        /// <summary>
        /// Created on first access and cached for the controller's lifetime.
        /// </summary>
        public WorkbookController BookController
        {
            get
            {
                if (_bookController == null)
                {
                    _bookController = new WorkbookController(Book);
                }

                return _bookController;
            }
        }
        /// <summary>
        /// Not cached: it is re-read from the book's function runtime and cast on every access.
        /// </summary>
        public FormulaController FormulaController
        {
            get
            {
                return (FormulaController)Book.FuncRuntime.Queries.FormulaController;
            }
        }
        public DimensionSlicerController SlicerController
        {
            get
            {
                if (_slicerController == null)
                {
                    _slicerController = new DimensionSlicerController(DataEngine, Book);
                }

                return _slicerController;
            }
        }
        private void AttachEvents()
        {
            Book.ApplyParametersRequired += new EventHandler<TalmeVio.EventArgs<System.Collections.Generic.IEnumerable<TalmeVio.Extensions.IWorkbookParameter>>>(Book_ApplyParametersRequired);
            Book.FuncRuntime.ChartPropertyChange += new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs>>(FuncRuntime_ChartPropertyChange);
            Book.FuncRuntime.ChartAxisChange += new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<SetPropertyController.ChartAxisChangeEventArgs>>(FuncRuntime_ChartAxisChange);
            Book.FuncRuntime.DimensionSlicerEnabledChange += new EventHandler<Model.SlicerEventArgs>(FuncRuntime_DimensionSlicerEnabledChange);
            Book.FuncRuntime.ShapePropertyChange += new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<TalmeVio.Controller.SetPropertyController.ChartPropertyChangeEventArgs>>(FuncRuntime_ShapePropertyChange);
            Book.FuncRuntime.PowerBIPropertyChange += new EventHandler<TalmeVio.Controller.SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject>>(FuncRuntime_PowerBIPropertyChange);
            Book.FuncRuntime.SmallMultiplePropertyChange += new EventHandler<TalmeVio.Controller.SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.SmallMultipleChart>>(FuncRuntime_SmallMultiplePropertyChange);
        }
        /// <summary>
        /// Removal with a new delegate instance works because delegates compare equal by target and
        /// method.
        /// </summary>
        private void DetachEvents()
        {
            Book.ApplyParametersRequired -= new EventHandler<TalmeVio.EventArgs<System.Collections.Generic.IEnumerable<TalmeVio.Extensions.IWorkbookParameter>>>(Book_ApplyParametersRequired); 
            Book.FuncRuntime.ChartPropertyChange -= new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<TalmeVio.Controller.SetPropertyController.ChartPropertyChangeEventArgs>>(FuncRuntime_ChartPropertyChange);
            Book.FuncRuntime.ChartAxisChange -= new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<TalmeVio.Controller.SetPropertyController.ChartAxisChangeEventArgs>>(FuncRuntime_ChartAxisChange);
            Book.FuncRuntime.DimensionSlicerEnabledChange -= new EventHandler<Model.SlicerEventArgs>(FuncRuntime_DimensionSlicerEnabledChange);
            Book.FuncRuntime.ShapePropertyChange -= new EventHandler<TalmeVio.Web.SpreadsheetFunctions.ChartChangeEventArgs<TalmeVio.Controller.SetPropertyController.ChartPropertyChangeEventArgs>>(FuncRuntime_ShapePropertyChange);
            Book.FuncRuntime.PowerBIPropertyChange -= new EventHandler<TalmeVio.Controller.SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject>>(FuncRuntime_PowerBIPropertyChange);
            Book.FuncRuntime.SmallMultiplePropertyChange -= new EventHandler<TalmeVio.Controller.SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.SmallMultipleChart>>(FuncRuntime_SmallMultiplePropertyChange);
        }
        /// <summary>
        /// Events are detached first so the close notification and disposal cannot call back into
        /// this controller.
        /// </summary>
        public void Dispose()
        {
            DetachEvents();

            Book.FireIWorkbookClose();
            Book.Dispose();
        }
      
        /// <summary>
        /// Runs the slicer updates that ApplyParameters deferred while a workbook was opening, then
        /// clears the pending tasks so they run only once.
        /// </summary>
        public void ConnectionsReady()
        {
            if (_connReadyTasks != null)
            {
                if (_connReadyTasks.SlicersToUpdateFromParameters != null && _connReadyTasks.SlicersToUpdateFromParameters.Count > 0)
                {
                    this.SlicerController.UpdateSlicers(_connReadyTasks.SlicersToUpdateFromParameters);
                }
            }
            _connReadyTasks.Clear();
        }
        /// <summary>
        /// Cast throws InvalidCastException if any supplied parameter is not a Model.Parameter.
        /// Passing false refreshes affected slicers immediately instead of deferring them.
        /// </summary>
        private void Book_ApplyParametersRequired(object sender, TalmeVio.EventArgs<IEnumerable<IWorkbookParameter>> e)
        {
            ApplyParameters(e.Data.Cast<Model.Parameter>(), false);
        }
        protected void OnBeforeGridChanged(Model.Grid grd)
        {
        }
        protected void OnAfterGridChanged(Model.Grid grd)
        {
            OnAfterGridChanged(grd, true);
        }
        protected void OnAfterGridChanged(Model.Grid grd, bool clearPagingCache)
        {
            Book.GridChanged(grd, clearPagingCache);
        }
         
        /// <summary>
        /// Wrapped ranges are unwrapped to the SpreadsheetGear range and go through the full
        /// pipeline; other ranges only trigger a format refresh when they sit on the format sheet.
        /// </summary>
        protected void OnAfterRangeChanged(Model.Range rng)
        {
            ManagerModel.Range r = rng as ManagerModel.Range;
            if (r != null)
            {
                OnAfterRangeChanged(r.UnwrapRange());
            }
            else
            {
                if (Model.Workbook.IsFormatSheet(rng.Worksheet))
                {
                    OnAfterFormatSheetChanged();
                }
            }
        }
        /// <summary>
        /// Sends the change down one path by sheet kind: format sheet, business-rule sheet, or
        /// ordinary sheet, where table data entry and global parameters are handled.
        /// </summary>
        protected void OnAfterRangeChanged(SpreadsheetGear.IRange rng)
        {
            Book.CellsChanged = true;

            if (Model.Workbook.IsFormatSheet(rng.Worksheet.Name))
            {
                OnAfterFormatSheetChanged();
            }
            else if (Model.Workbook.IsBusinessRuleSheet(rng.Worksheet.Name))
            {
                OnAfterBusinessRuleSheetChanged();
            }
            else
            {
                Model.Worksheet sheet = Book.Worksheets[rng.Worksheet.Name];
                // Point is (column, row), matching the x/y layout of the table DataArea
                // rectangles. Only the range's top-left cell is tested.
                var pt = new Point(rng.Column, rng.Row);
                Model.Table tbl = sheet.Tables.FirstOrDefault(t => t.DataArea.Contains(pt));
                if (tbl != null && tbl.EnableDataEntry)
                {
                    int columnIndex = tbl.GetColumnIndex(pt);
                    TalmeVio.Data.Access.RowsetColumn column = tbl.SpreadsheetColumns[columnIndex];
                    var colOptions = tbl.DataEntryOptions.ColumnSettings.FirstOrDefault(cs => cs.Name == column.FieldName);
                    Model.Range modelRng = sheet.Cells[pt];

                    TableDataEntryController dc = new TableDataEntryController(tbl, DataEngine, sheet);
                    bool updateAllowed;
                    var slicerRestrictionFailureMessages = new List<string>();

                    // Slicer-restricted columns are passed to HandleSlicerUpdate with the cell
                    // text and always count as allowed, so no restriction messages are collected
                    // for them.
                    if (colOptions != null && colOptions.RestrictionType == Model.TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
                    {
                        dc.HandleSlicerUpdate(modelRng, modelRng.Text);
                        updateAllowed = true;
                    }
                    else
                    {
                        updateAllowed = dc.HandleCellChange(modelRng, slicerRestrictionFailureMessages);
                    }

                    // Each collected message is raised as Information when the update was allowed
                    // and as Critical when it was rejected.
                    LoggedException.ExceptionSeverity exceptionSeverity = updateAllowed ? LoggedException.ExceptionSeverity.Information : LoggedException.ExceptionSeverity.Critical;
                    foreach (string message in slicerRestrictionFailureMessages)
                    {
                        OnMessage(exceptionSeverity,message);
                    }

                }

                // The first valid cell parameter covering the edited cell has its whole value
                // array stored in the session dictionary under its name, replacing any earlier
                // entry.
                if (Book.PublicationOptions.GlobalParameters)
                {
                    Model.CellParameter par = Book.Parameters.OfType<Model.CellParameter>().FirstOrDefault(p => p.RangeIsOK && p.Range.ContainsPoint(pt));
                    if (par != null)
                    {
                        GetGlobalParameters(m_Context)[par.Name] = par.Range.ValueArray;
                    }
                }
            }
        }

        protected void OnAfterFormatSheetChanged()
        {
            Book.UpdateFormats();
        }
        protected void OnAfterBusinessRuleSheetChanged()
        {
            Book.BusinessRuleManager.UpdateRules(Book.GetBusinessRuleSheet());
        }

        public void MatchAndApplyParameters(Model.ParameterCollection Params, bool openingWorkbook)
        {
            List<Model.Parameter> ParametersChanged = MatchParameters(Params);
            ApplyParameters(ParametersChanged, openingWorkbook);
        }
        /// <summary>
        /// Copies incoming values onto book parameters with the same name when they differ. It then
        /// also returns every book parameter that already holds values. For example, if incoming A
        /// differs and the book has A and B with values and C without, the result is [A, B].
        /// </summary>
        private List<Model.Parameter> MatchParameters(Model.ParameterCollection Params)
        {
            var parametersChanged = new List<Model.Parameter>();
            if (Params != null && Params.Count > 0)
            {
                bool exists;
                foreach (Model.Parameter param in Params)
                {
                    exists = false;
                    Model.Parameter bookParam = Book.Parameters[param.Name];
                    if (bookParam != null)
                    {
                        // Values are copied only when the lists differ, so unchanged parameters
                        // are not added in this loop.
                        if (!TalmeVio.Collections.IList.Equals<object>(param.Values, bookParam.Values))
                        {
                            bookParam.Values = param.Values;
                            parametersChanged.Add(bookParam);
                        }
                        exists = true;
                    }

                    //Make sure the report name gets updated for web reports.
                    if (!exists && param.Name == "XL3ReportName")
                    {
                        Book.PublicationInfo.Name = param.Value;
                    }
                }
            }

            foreach (Model.Parameter bookParam in Book.Parameters)
            {
                if (bookParam.Values != null && !parametersChanged.Contains(bookParam))
                {
                    parametersChanged.Add(bookParam);
                }
            }
            return parametersChanged;
        }

        /// <summary>
        /// Only parameters with a non-empty value array are applied and recorded in
        /// AppliedParameters. Cell parameters are written into their ranges, and the slicers
        /// outputting there are collected without duplicates. Grid parameters select a member.
        /// </summary>
        private void ApplyParameters(IEnumerable<Model.Parameter> ParametersChanged, bool openingWorkbook)
        {
            var affectedSlicers = new List<Model.DimensionSlicer>();
            foreach (Model.Parameter param in ParametersChanged)
            {
                if (param.Values != null && param.Values.Length > 0)
                {
                    if (param is Model.CellParameter)
                    {
                        Model.CellParameter cellParam = (Model.CellParameter)param;
                        ApplyCellParameter(cellParam);

                        var slicersOutputting = this.SlicerController.GetSlicersOutputtingAt(cellParam.Range);
                        foreach (var slicer in slicersOutputting)
                        {
                            if (!affectedSlicers.Contains(slicer))
                            {
                                affectedSlicers.Add(slicer);
                            }
                        }
                    }
                    else if (param is Model.GridDimensionParameter)
                    {
                        ApplyGridParameter((Model.GridDimensionParameter)param);
                    }

                    Book.AppliedParameters.Add(param);
                }
            }

            if (openingWorkbook)
            {
                // Replaces any earlier pending list; ConnectionsReady runs and clears it.
                _connReadyTasks.SlicersToUpdateFromParameters = affectedSlicers;
            }
            else
            {
                UpdateSlicersExec(affectedSlicers);
            }
        }
       
        /// <summary>
        /// Holds one dictionary per session, created on first use and stored back in the session so
        /// later calls share it.
        /// </summary>
        internal static Dictionary<string, object[,]> GetGlobalParameters(IContext context)
        {
            var result = context.Session["XL3GlobalParameters"] as Dictionary<string, object[,]>;

            if (result == null)
            {
                result = new Dictionary<string, object[,]>();
                context.Session["XL3GlobalParameters"] = result;
            }
            return result;
        }

        private void ApplyGridParameter(Model.GridDimensionParameter gp)
        {
            var g = this.Book.GetGrid(gp.Guid);
            if (g == null) return;
            string name = this.DataEngine.FixMemberName(g.Report.Connection, gp.Value, gp.Hierarchy);
            var dim = g.Report.FindDimension(gp.Hierarchy);
            this.SelectMembersExec(g, dim, new[] { name }, TalmeVio.Data.ReportDefinition.MemberSelectionType.Member);
        }
        /// <summary>
        /// Clears the whole range, then fills cells in range order, one value per cell, until the
        /// values run out. With a 3-cell range and 2 values, the third cell stays empty; extra
        /// values are ignored.
        /// </summary>
        private void ApplyCellParameter(Model.CellParameter cp)
        { 
            if (!cp.RangeIsOK || cp.Values == null || cp.Values.Length == 0)
                return;
            
            cp.Range.ClearContents();
            int i = 0;
            foreach (Model.Range rng in cp.Range)
            {
                if (i >= cp.Values.Length)
                {
                    break;
                }
                object val = cp.Values[i];
                if (val is string strVal)
                {
                    // With a mask, the placeholder is replaced by the string. Numeric strings go
                    // in raw, so mask "=XL3PARAM*2" with "5" gives "=5*2". Other strings are
                    // quoted with inner quotes doubled, so ab"c becomes "ab""c".
                    if (!string.IsNullOrEmpty(cp.Mask))
                    {
                        double num;
                        if (double.TryParse(strVal, out num))
                        {
                            rng.Formula = cp.Mask.Replace("XL3PARAM", strVal);
                        }
                        else
                        {
                            rng.Formula = cp.Mask.Replace("XL3PARAM", '\"' + strVal.Replace("\"", "\"\"") + '\"');
                        } 
                    }
                    else
                    {
                        string formula;
                        double value;
                        // Without a mask, a string that CheckStringForNumber reports as a number
                        // is written as a numeric value; otherwise the formula text it returns is
                        // written.
                        if (CheckStringForNumber(strVal, out formula, out value))
                        {
                            rng.Value = value;
                        }
                        else
                        {
                            rng.Formula = formula;
                        }
                    }
                }
                else
                {
                    rng.Value = val;
                }
                ++i;
            }
            // Sends the written range through the same change pipeline as a user edit, so data
            // entry handling and global parameter capture also run.
            OnAfterRangeChanged(cp.Range);
        }

        /// <summary>
        /// Both branches can fire: the linked range's sheet is activated first, then any picture
        /// link of the same name runs. LinkRange is evaluated against the active worksheet.
        /// </summary>
        public void ImageClick(string SheetName, int Index)
        {
            WebImage img = Book.WebSheets[SheetName].Images[Index];
            if (!string.IsNullOrEmpty(img.LinkRange))
            {
                SpreadsheetGear.IRange rng = Book.Workbook.ActiveWorksheet.EvaluateRange(img.LinkRange);
                if (rng != null)
                {
                    SheetActivate(rng.Worksheet.Name);
                }
            }

            if (Book.FindPictureLink(img.Name) != null)
            {
                ActivatePictureLink(SheetName, img.Name);
            }
        }

        /// <summary>
        /// Expects a picture link with this image name to exist. With UseLinkToValue, the target is
        /// parsed from the text of the link range's first cell; otherwise the stored range is used.
        /// </summary>
        public void ActivatePictureLink(string SheetName, string imageName)
        {
            var pictureLink = Book.FindPictureLink(imageName);

            Action action = CreateAction("Clicked picture link");

            Model.Range linkTo;
            if (pictureLink.UseLinkToValue && pictureLink.LinkTo != null)
            {
                linkTo = GetLinkToFromString(pictureLink.LinkTo.ValueFromFirstCell?.ToString());
            }
            else
            {
                linkTo = pictureLink.LinkTo;
            }

           OutputLinkActivate(action, Book.WebSheets[SheetName], pictureLink.Parameters, linkTo);

            // Nothing is recorded when there were no outputs and no valid target.
            if (action.Commands.Count > 0)
            {
                ExecuteAndAddAction(action);
            }
        }
         
        /// <summary>
        /// Does nothing unless user aspects are allowed. A case-insensitive name match reuses the
        /// existing aspect, overwriting its name and saved parameters; otherwise a new aspect is
        /// added. The aspect becomes active and the list is saved.
        /// </summary>
        public void AddAspect(string name, bool isDefault) 
        {
            if (Book.AllowUserAspects)
            {
                Model.WorkbookAspect aspect = Book.UserAspects.FirstOrDefault(a => a.Name.ToLower() == name.ToLower());
                if (aspect == null)
                {
                    aspect = new Model.WorkbookAspect();
                    Book.UserAspects.Add(aspect);
                }                  
                aspect.Name = name;
                aspect.SaveParameters(Book);
                Book.ActiveAspect = aspect;
                if (isDefault)
                {
                    SetDefaultAspect(aspect.Guid);
                }
                SaveUserAspects();
            }
        }

        /// <summary>
        /// Saves the user aspect XML as UTF-8 in a file named useraspects.xml tied to the
        /// workbook's path.
        /// </summary>
        private void SaveUserAspects()
        {
            var repo = new TalmeVio.Web.Repository.Repository();
            repo.AddUserReportFile(Book.FilePath, "useraspects.xml", Encoding.UTF8.GetBytes(Book.UserAspects.Xml));
        }

        /// <summary>
        /// Only user aspects can be removed. The active aspect is cleared even when a different
        /// aspect was active.
        /// </summary>
        public void DeleteAspect(Guid guid)
        {
            Model.WorkbookAspect aspect = Book.UserAspects.FirstOrDefault(a => a.Guid == guid);
            if (aspect != null)
            {
                Book.UserAspects.Remove(aspect);
                SaveUserAspects();
                Book.ActiveAspect = null;
            }
        }
        /// <summary>
        /// Choosing the workbook's own default resets the user default to Guid.Empty instead of
        /// storing the same guid twice. The file is rewritten only when the value actually changes.
        /// </summary>
        public void SetDefaultAspect(Guid guid)
        {
            Guid newDefault;
            if (Book.WorkbookAspects.DefaultAspect == guid)
            {
                newDefault = Guid.Empty;
            }
            else
            {
                newDefault = guid;
            }

            if (Book.UserAspects.DefaultAspect != newDefault)
            {
                Book.UserAspects.DefaultAspect = newDefault;
                SaveUserAspects();
            }
        }

        /// <summary>
        /// Searches workbook and user aspects together. An unknown guid, Guid.Empty included,
        /// clears the active aspect and reapplies the default aspect's parameters.
        /// </summary>
        public void ChangeAspect(Guid newAspect)
        {
            Model.WorkbookAspect aspect = Book.WorkbookAspects.Union(Book.UserAspects).FirstOrDefault(asp => asp.Guid == newAspect);
            if (aspect == null)
            {
                Book.ActiveAspect = null;
                MatchAndApplyParameters(Book.AspectForDefault.Parameters, false);
            }
            else
            {
                Book.ActiveAspect = aspect;
                MatchAndApplyParameters(aspect.Parameters, false);
            }
        }

        /// <summary>
        /// Collects every effect of the overlay click into one Action: the overlay name written to
        /// the output range when that range is valid, the overlay's own outputs, sheet navigation,
        /// and a viewport switch.
        /// </summary>
        public void PageViewportOverlayActivate(Model.PagedViewport pvp, Model.PagedViewportOverlay overlay)
        {
            Action action = CreateAction("Clicked viewport overlay");

            Model.OutputParameterCollection outputs = new Model.OutputParameterCollection();

            if (pvp.OutputOverlayRange?.IsValid == true)
            {
                outputs.Add(new Model.OutputParameter(pvp.OutputOverlayRange, new StringVariable(overlay.Name)));
            }

            if (overlay.Outputs != null)
            {
                outputs.AddRange(overlay.Outputs);
            }

            OutputLinkActivate(action, Book.ActiveWebSheet, outputs, overlay.LinkToRange);

            if (overlay.ViewportGuid != Guid.Empty)
            {
                SetPagedViewportActiveViewport(pvp, overlay.ViewportGuid, action);
            }

            if (action.Commands.Count > 0)
            {
                ExecuteAndAddAction(action);
            }
        }

        public void DashboardTitleButtonActivate(Model.DashboardItem dashItem, Model.DashboardTitleButton btn)
        {
            Action action = CreateAction("Clicked bashboard item title button");

            // A None action still writes the button's outputs but skips navigation.
            Model.Range linkToRange = btn.Action == Model.DashboardTitleButtonAction.None ? null : btn.LinkToRange;

            OutputLinkActivate(action, Book.ActiveWebSheet, btn.Outputs, linkToRange);

            if (action.Commands.Count > 0)
            {
                ExecuteAndAddAction(action);
            }
        }

        private void SetPagedViewportActiveViewport(Model.PagedViewport pvp, Guid guid, Action action)
        {
            var OldGuid = pvp.ActiveViewportGuid;
            // The previous guid is captured when the command is queued, so undo restores the
            // viewport that was active before the click.
            var cmd = new Command(() => this.SetPagedViewportActiveViewportExec(pvp, guid), () => this.SetPagedViewportActiveViewportExec(pvp, OldGuid));
            action.Commands.Add(cmd);
        }

        private void SetPagedViewportActiveViewportExec(Model.PagedViewport pvp, Guid guid)
        {
            pvp.ActiveViewportGuid = guid;
        }

        /// <summary>
        /// Output values are written only to valid ranges, all in one SetReferenceValues command on
        /// the sheet. A variable with more than one value writes its whole array; with one value or
        /// none, its boxed value is written, which may be null.
        /// </summary>
        private void OutputLinkActivate(Action a, ContextModel.WebSheet sheet, Model.OutputParameterCollection parameters, Model.Range linkTo)
        {
            if (parameters.Count > 0)
            {
                List<string> addresses = new List<string>();
                List<object> values = new List<object>();

                foreach (Model.OutputParameter kvp in parameters.Where(kvp => kvp.Range != null && kvp.Range.IsValid))
                { 
                    addresses.Add(kvp.Range.GetAddress(true, true, true));
                         
                    object boxedValue = kvp.Value?.BoxedValue;  
                    Array linkToArray = kvp.Value?.GetValuesArray();
                    if (linkToArray?.Length > 1)
                    {
                        boxedValue = linkToArray; 
                    }

                    values.Add(boxedValue);
                        
                }
                SetReferenceValues(sheet.Worksheet, addresses.ToArray(), values.ToArray(), a);
            }

            if (linkTo != null && linkTo.IsValid)
            {
                ActivateSheet(linkTo.Worksheet.Name, a);
                // The link information is set directly, outside the Action, so undo does not reset
                // it.
                Book.LastActionInfo.LinkInfo = new ContextModel.ActionInfo.LinkInformation(linkTo);
            }
        }

        /// <summary>
        /// Only dashboard labels carry a target here. The sheet is activated directly rather than
        /// through an Action, so this navigation is not added to the undo history.
        /// </summary>
        public void HyperLinkActivate(Guid itemGuid)
        {
            Model.Range linkTo = null;

            if (Book.ActiveWorksheet.IsDashboard)
            {
                var label = Book.ActiveWorksheet.Dashboard.Items[itemGuid].ContainedObject as Model.DashboardLabel;
                if (label != null)
                {
                    linkTo = label.LinkTo;
                }
            }

            if (linkTo != null && linkTo.IsValid)
            {
                SheetActivate(linkTo.Worksheet.Name);
                Book.LastActionInfo.LinkInfo = new ContextModel.ActionInfo.LinkInformation(linkTo);
            }
        }
    }

}
