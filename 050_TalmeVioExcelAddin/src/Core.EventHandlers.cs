/*
 * Event handlers and helpers on the partial Core class that route add-in events to the model, the
 * controllers and the dialogs. Nearly all of them read the shared WorkbookSet and its Application,
 * UserSettings and LicenseCheck. The UI hook handler is a string-keyed dispatcher: it unpacks
 * e.Arguments as a positional object[], shows the matching form or calls the matching controller,
 * and passes the result back through e.ReturnValue. Other handlers attach further handlers to new
 * controls and workbooks, resolve the comment server and fetch comments synchronously, and build
 * per-user folder paths under the application data directories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Windows.Threading;
using Microsoft.Office.Core;
using Microsoft.Win32;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.Version14;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.SpreadsheetFunctions.Queries;
using static TalmeVio.ViewModel.DependencyInjection;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Range = TalmeVio.Excel.Model.Range;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Main core of the plugin. Provides application events and manages
    /// the main process by providing interactions between components within
    /// the application.
    /// </summary>
    public partial class Core: IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// Generates a LaunchDarkly context for this user.
        /// </summary>
        /// <returns>A context describing the user's license and environment</returns>
        private LaunchDarklyContext GetLaunchDarklyContext()
        {
            // License details come back as a string dictionary. A missing "Company" or
            // "hCustomerID" entry becomes the "<unknown>" placeholder rather than null, so the
            // context always carries a customer name and id.
            Dictionary<string, string> licenseDetails = WorkbookSet.LicenseCheck.GetDetails();
            if (!licenseDetails.TryGetValue("Company", out string company))
            {
                company = "<unknown>";
            }

            if (!licenseDetails.TryGetValue("hCustomerID", out string hCustomerId))
            {
                hCustomerId = "<unknown>";
            }

            // The context has two parts: license fields (the hash from user settings plus the
            // internal, evaluation and white-label values from LicenseCheck) and an "excel"
            // environment holding the running Excel build and version.
            return new LaunchDarklyContext()
            {
                License = new LaunchDarklyContext.ContextLicense(WorkbookSet.UserSettings.LicenseHash)
                {
                    CustomerID = hCustomerId,
                    CustomerName = company,
                    IsInternal = WorkbookSet.LicenseCheck.IsInternal,
                    IsEval = WorkbookSet.LicenseCheck.IsEvaulation,
                    WhiteLabel = WorkbookSet.LicenseCheck.WhiteLabelType
                },
                Environment = new LaunchDarklyContext.ContextEnvironment("excel")
                {
                    ExcelBuild = WorkbookSet.Application.Build,
                    ExcelVersion = WorkbookSet.Application.Version
                }
            };
        }

        /// <summary>
        /// Brings the workbook's external sources up to date on the calling thread.
        /// </summary>
        private void DoResolveExternalConnections(Workbook workbook)
        {
            var controller = new TalmeVio.Controller.ExternalSourceController(workbook, false);
            // Reading Result blocks until UpdateSources finishes, and the returned value is
            // discarded, so only the update's side effects matter. A faulted task is rethrown here
            // wrapped in an AggregateException.
            _ = controller.UpdateSources().Result;
        }

        private void TaskPaneFactory_TaskPaneVisibilityChanged(object sender, EventArgs e)
        {
            // The resize is queued at ApplicationIdle priority on the WPF dispatcher rather than
            // run inline, so it runs once pending work is done and sees the window after the
            // pane's visibility change has been applied.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(()
                    => ExcelDashboardHelper.HandleWindowResize(WorkbookSet.Application.ActiveWindow),
                DispatcherPriority.ApplicationIdle);
            CustomTaskPane cp = sender as CustomTaskPane;
            if (cp != null)
            {
                // Only hiding the pane whose content is the dashboard pane triggers the close
                // handling. Showing any pane, or hiding any other pane, only causes the queued
                // resize.
                if (!cp.Visible && cp.ContentControl == GetDashboardPaneIfCreated())
                {
                    DashboardTaskPaneClosed();
                }
            }
        }

        private void ExcelResizeableControl_Inserted(object sender, EventArgs e)
        {
            // The sender is cast with 'as' and then used directly, so this handler must only be
            // attached to IExcelResizeableControl sources. Any other sender would fail with a
            // NullReferenceException.
            var ctrl = sender as IExcelResizeableControl;

            ctrl.DataChanged += InsertedObject_DataChanged;
            // Link activation requests from the inserted control are routed to
            // Ctrl_LinkActivateRequired, the same handler the UI hook's "LinkActivate" case
            // forwards to.
            ctrl.LinkActivateRequired += Ctrl_LinkActivateRequired;
        }

        private void Ctrl_LinkActivateRequired(object sender, LinkActivateRequiredEventArgs e)
        {
            // The Repeater context is chosen only when the sender is a RepeaterViewModel. Every
            // other sender, including whatever sender the UI hook passes through, is treated as
            // the Excel context.
            var callingContext = sender is TalmeVio.ViewModel.RepeaterViewModel ? TalmeVio.Controller.LinkController.CallingContext.Repeater : TalmeVio.Controller.LinkController.CallingContext.Excel;
            // ExecuteLink runs only when the event carries a range. It reports, through out
            // parameters, which slicers, grids, reports and other objects following the link
            // changed.
            if (e.Data != null && LinkController.ExecuteLink((Range)e.Data, e.ClickCount, out var changedSlicers, out var changedGrids, out var changedReports, out var changedObjects, callingContext))
            {
                // The workbook is taken from the link's own range, so the follow-up updates go to
                // the book that owns the clicked cell even if another book is active.
                Workbook wb = (Workbook)e.Data.Worksheet.Workbook;

                UpdateChangedLinkObjects(wb, changedGrids, changedSlicers, changedReports, changedObjects);

                // Setting Value to true tells the raiser the link was handled. When there is no
                // data, or ExecuteLink returns false, Value is left unchanged.
                e.Value = true;
            }
        }

        private static void InsertedObject_DataChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Initialises any methods that require the startup of the SystemEvents thread.
        /// Forces an early initialisation of the SystemEvents, while we're still in the
        /// context of the main UI thread which is better for long-term stability.
        /// </summary>
        private void InitialiseSystemEvents()
        {
            try
            {
                // Reflection fetches the BitsPerPixel property of an internal Windows Forms type.
                // Each step is null-conditional, so a missing type or property yields null instead
                // of throwing.
                PropertyInfo property = typeof(SystemInformation)?.Assembly?
                    .GetType("System.Windows.Forms.DisplayInformation", false)?
                    .GetProperty("BitsPerPixel");

                // These values are evaluated only so that they are read on this thread; the log
                // call is just a place to consume them, and the BitsPerPixel property is read as a
                // static property.
                _logger.Debug("Forcing early SystemEvents initialisation",
                    SystemInformation.HighContrast,
                    Screen.PrimaryScreen.WorkingArea,
                    VisualStyleRenderer.IsSupported,
                    property?.GetValue(null));
            }
            catch (Exception ex)
            {
                // If any of those reads throws, the long-query cancel timeout setting is switched
                // off before the error is logged, so a failed initialisation leaves that setting
                // disabled.
                WorkbookSet.UserSettings.LongQueryCancelTimeoutEnabled = false;
                _logger.Error(ex, "Early SystemEvents initialisation failed");
            }
        }

        /// <summary>
        /// Handle the user's perference for the regional settings to update all cultures
        /// currently loaded. This helps if the user changes the settings without restarting
        /// thw workbook.
        /// </summary>
        /// <param name="sender">The source that triggered the event</param>
        /// <param name="e">Parameters for the event</param>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only Locale changes are acted on; every other preference category is ignored. Each
            // workbook in the set then gets LocaleChanged in turn.
            if (e.Category == UserPreferenceCategory.Locale)
            {
                foreach (Workbook wb in WorkbookSet)
                {
                    wb.LocaleChanged();
                }
            }
        }

        /// <summary>
        /// Handles the creation of new dashboard controls.
        /// </summary>
        /// <param name="sender">The source that triggered the event</param>
        /// <param name="e">Parameters for the event</param>
        private void DashboardItemView_NewDashboardControl(object sender, EventArgs e)
        {
            // The sender is tested against each control interface with no else between the tests,
            // so a control implementing several interfaces gets every matching setup. For example,
            // an object that is both IViewport and IPagedViewport receives
            // SetupScrollableViewportControl and then SetupPagedViewportControl.
            IDimensionSlicer slicer = sender as IDimensionSlicer;
            if (slicer != null)
            {
                SetupDimensionSlicerControl(slicer);
            }

            IViewport viewport = sender as IViewport;
            if (viewport != null)
            {
                SetupScrollableViewportControl(viewport);
            }

            ISmallMultipleChart smt = sender as ISmallMultipleChart;
            if (smt != null)
            {
                SetupSmallMultipleControl(smt);
            }

            IMap map = sender as IMap;
            if (map != null)
            {
                SetupMapControl(map);
            }

            ITreemap treemap = sender as ITreemap;
            if (treemap != null)
            {
                SetupTreemapControl(treemap);
            }

            IPagedViewport pv = sender as IPagedViewport;
            if (pv != null)
            {
                SetupPagedViewportControl(pv);
            }

            IRepeater repeater = sender as IRepeater;
            if (repeater != null)
            {
                SetupRepeaterControl(repeater);
            }

            IWidgetContainer wc = sender as IWidgetContainer;
            if (wc != null)
            {
                SetupWidgetContainerControl(wc);
            }

            IWpfPager page = sender as IWpfPager;
            if (page != null)
            {
                // Pagers get no setup method here, only a RefreshReports subscription.
                page.RefreshReports += PageCtrl_RefreshReports;
            }
        }

        /// <summary>
        /// /// Native object has raised an event to request the UI for something.
        /// Interprets the request and performs the relevant actions.
        /// </summary>
        /// <param name="sender">The source that triggered the event</param>
        /// <param name="e">Parameters for the event</param>
        private void DependencyInjection_UiHookEvent(object sender, UiHookEventArgs e)
        {
            // The set's current workbook is resolved before dispatch and used by the cases that
            // don't receive a book. RefreshRequiredReports, BeginRefreshSuspend and
            // EditWorkbookSlicersLayout use the book passed in their arguments instead.
            WorkbookSet workbookSet = this.WorkbookSet;
            Workbook workbook = workbookSet.GetWorkbook();

            // The owner window is built from the set's window handle and serves as the dialog
            // owner in the query picker cases.
            DummyWindow owner = new DummyWindow(new FormConfigurer(WorkbookSet.Hwnd).GetOwner());

            // Each case expects e.Arguments to be an object[] with a fixed positional layout, and
            // most casts are unchecked, so a wrong layout throws InvalidCastException or
            // NullReferenceException. An unrecognised method name matches no case and leaves
            // ReturnValue untouched.
            switch (e.Method)
            {
                case "RefreshRequiredReports":
                    Workbook bookToRefresh = (e.Arguments as object[])[0] as Workbook;
                    if (ExcelBookReportsSerialiser.CanRefreshReports(WorkbookSet.Application, bookToRefresh))
                    {
                        ExcelBookReportsSerialiser.RefreshRequiredReports(WorkbookSet, bookToRefresh);
                        // CanRefreshReports is checked a second time after the report pass, so
                        // viewports are refreshed only if the book can still be refreshed once the
                        // reports have run.
                        if (ExcelBookReportsSerialiser.CanRefreshReports(WorkbookSet.Application, bookToRefresh))
                        {
                            ExcelBookReportsSerialiser.RefreshRequiredViewports(WorkbookSet, bookToRefresh);
                        }
                    }

                    break;

                case "BeginRefreshSuspend":
                    Workbook toRefresh = (Workbook)(e.Arguments as object[])[0];
                    bool fullRefresh = (bool)(e.Arguments as object[])[1];
                    // Argument 1 decides whether this is a full refresh. The returned IDisposable
                    // goes back to the caller, which owns it and ends the suspension by disposing
                    // it.
                    IDisposable refreshHold = ExcelBookReportsSerialiser.BeginRefreshSuspend(fullRefresh);
                    e.ReturnValue = refreshHold;
                    break;

                case "EditWorkbookSlicersLayout":
                    Workbook bookToSelectSlicers = (e.Arguments as object[])[0] as Workbook;
                    using (var f = new WorkbookDimensionSlicerForm(WorkbookSet, bookToSelectSlicers))
                    {
                        // ReturnValue is true only when the layout dialog closes with OK.
                        e.ReturnValue = f.ShowDialog() == DialogResult.OK;
                    }
                    break;

                case "TreemapEditor":
                    Treemap tm = (e.Arguments as object[])[0] as Treemap;
                    // The on-sheet treemap control is found by matching its Guid with the edited
                    // model. It is used only after an OK, to reset its refresh formula.
                    ITreemap ctrl = workbook.GetOleObject<ITreemap>(item => item.Guid == tm.Guid);
                    bool isChanged = false;
                    // Cube-sourced treemaps open the cube form; every other source type opens the
                    // table form. Either way, only OK marks the treemap as changed.
                    if (tm.DataSourceType == DataSourceTypes.Cube)
                    {
                        using (TreemapCubeForm form = new (WorkbookSet, workbook))
                        {
                            form.Init(tm);
                            if (form.ShowDialog() == DialogResult.OK)
                            {
                                isChanged = true;
                            }
                        }
                    }
                    else
                    {
                        using (TreemapTableForm form = new (WorkbookSet, workbook))
                        {
                            form.Init(tm);
                            if (form.ShowDialog() == DialogResult.OK)
                            {
                                isChanged = true;
                            }
                        }
                    }

                    if (isChanged)
                    {
                        ctrl.SetRefreshFormula();
                    }

                    e.ReturnValue = isChanged;
                    break;

                case "DimensionSlicerEditor":
                    DimensionSlicer slicerToEdit = (e.Arguments as object[])[0] as DimensionSlicer;
                    // dialogResult starts as Cancel, so when no form is shown for the slicer's
                    // source type, no formula is written and ReturnValue is false.
                    DialogResult dialogResult = DialogResult.Cancel;
                    if (slicerToEdit.DataSourceType == DataSourceTypes.TableQuery ||
                        slicerToEdit.DataSourceType == DataSourceTypes.TableQuery)
                    {
                        using (DimensionSlicerTableForm form = new (workbookSet, workbook, slicerToEdit))
                        {
                            dialogResult = form.ShowDialog();
                        }
                    }

                    if (dialogResult == DialogResult.OK)
                    {
                        // The slicer's refresh formula is rewritten inside a using block that
                        // suspends screen updating for the duration of the write.
                        using (new ExcelHideUpdate(WorkbookSet.Application, SuspendItems.ScreenUpdating))
                        {
                            ((TalmeVio.Model.Workbook)workbook).SetRefreshFormula("dimensionslicer", slicerToEdit);
                        }
                    }

                    e.ReturnValue = dialogResult == DialogResult.OK;
                    break;

                case "DimensionSlicerMembersChanged":
                    // Argument 0 must be a List<DimensionSlicer>; the hard cast throws for any
                    // other type.
                    List<DimensionSlicer> changedSlicers = (List<DimensionSlicer>)((object[])e.Arguments)[0];
                    UpdateChangedSlicers(workbook, changedSlicers);
                    break;

                case "ConnectionLogon":
                    // Argument 0 is checked as a Connection first and as a RelationalConnection
                    // second. Any other type leaves ReturnValue unset.
                    if ((e.Arguments as object[])[0] is Connection)
                    {
                        Connection c = (e.Arguments as object[])[0] as Connection;
                        e.ReturnValue = ConnectionLogonForm.DoConnectionLogon(WorkbookSet, c);
                    }
                    else if ((e.Arguments as object[])[0] is RelationalConnection)
                    {
                        RelationalConnection c = (e.Arguments as object[])[0] as RelationalConnection;
                        e.ReturnValue = ConnectionLogonForm.DoSqlConnectionLogon(WorkbookSet, c);
                    }

                    break;

                case "NewRelationalQuery":
                    Guid id = (Guid)((object[])e.Arguments)[0];
                    RelationalConnection connection = (RelationalConnection)((object[])e.Arguments)[1];

                    // The caller-supplied Guid is passed to the query picker along with the
                    // relational connection and the owner window. Whatever NewQuery returns is
                    // handed back.
                    e.ReturnValue = TableQueryTypePicker.NewQuery(workbookSet, workbook, connection, -1, owner, id);

                    break;

                case "NewMultiDimensionalQuery":
                    Guid newId = (Guid)((object[])e.Arguments)[0];
                    Connection newConnection = (Connection)((object[])e.Arguments)[1];

                    Func<System.Type, bool> newFilter = null;
                    // The type filter is an optional third argument. It stays null when absent, or
                    // when the value is not a Func<Type, bool>, because of the 'as' cast.
                    if (((object[])e.Arguments).Length > 2)
                    {
                        newFilter = ((object[])e.Arguments)[2] as Func<System.Type, bool>;
                    }

                    e.ReturnValue = TableQueryTypePicker.NewQuery(workbookSet, workbook, newConnection, -1, owner, newId, newFilter);
                    break;

                case "EditQuery":
                    Guid idToEdit = (Guid)((object[])e.Arguments)[0];
                    ITableQuery tableQuery = (ITableQuery)((object[])e.Arguments)[1];

                    // EditQuery sets no ReturnValue, so callers get nothing back from this case.
                    TableQueryTypePicker.EditQuery(workbookSet, workbook, tableQuery, idToEdit, -1, null, owner);
                    break;

                case "NewQuery":
                    Guid tableId = (Guid)((object[])e.Arguments)[0];
                    IConnection conn;
                    // If no connection is obtained, the handler returns at once and ReturnValue
                    // stays unset.
                    if (!this.TryGetConnection(out conn, null))
                    {
                        return;
                    }

                    e.ReturnValue = TableQueryTypePicker.NewQuery(workbookSet, workbook, conn, -1, owner, tableId);
                    break;


                case "RangePicker":
                    bool showTables = (bool)((object[])e.Arguments)[0];
                    Range initial = (e.Arguments as object[])[1] as Range;
                    // The initial range is passed as an address string from GetAddress(true, true,
                    // true), and a null range gives a null address. Argument 0 decides whether
                    // tables are offered.
                    e.ReturnValue = ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, initial?.GetAddress(true, true, true), showTables, true);
                    break;

                case "RangePickerHideForms":
                    bool blank = (bool)((object[])e.Arguments)[0];
                    Range current = (e.Arguments as object[])[1] as Range;
                    bool allowSelectLinkedObjects = (bool)((object[])e.Arguments)[2];
                    // This variant hides open forms while the user picks. Argument 0 is the blank
                    // flag and argument 2 allows selecting linked objects.
                    e.ReturnValue = ExcelUserInterfaces.ShowRangePickerPromptWhileHidingForms(null, WorkbookSet, current?.GetAddress(true, true, true), null, null, blank, true, null, allowSelectLinkedObjects);
                    break;

                case "ColourPicker":
                    using (ColorPicker cp = new ColorPicker(WorkbookSet.Application))
                    {
                        // Argument 0 must be a boxed Color, or the unboxing cast throws.
                        // Cancelling sets ReturnValue to null explicitly rather than leaving it
                        // unset.
                        cp.InitialColor = (Color)((object[])e.Arguments)[0];

                        if (cp.ShowDialog() == DialogResult.OK)
                        {
                            e.ReturnValue = cp.SelectedColor;
                        }
                        else
                        {
                            e.ReturnValue = null;
                        }
                    }

                    break;

                case "TextPrompt":
                    // All three text prompt arguments are optional and read by position: question,
                    // initial text, then password flag, with a missing flag defaulting to false.
                    // For example, arguments {"Name?"} give the question "Name?", no initial text
                    // and a plain prompt. Cancelling leaves ReturnValue unset.
                    string question = (e.Arguments as object[])?.Length > 0 ? (e.Arguments as object[])[0] as string : null;
                    string initResult = (e.Arguments as object[])?.Length > 1 ? (e.Arguments as object[])[1] as string : null;
                    bool? password = (e.Arguments as object[])?.Length > 2 ? (e.Arguments as object[])[2] as bool? : false;
                    using (PromptText pt = new PromptText(question))
                    {
                        if (initResult != null)
                        {
                            pt.Result = initResult;
                        }

                        if (password != null)
                        {
                            pt.IsPassword = password.Value;
                        }

                        if (pt.ShowDialog() == DialogResult.OK)
                        {
                            e.ReturnValue = pt.Result;
                        }
                    }

                    break;

                case "NumberPrompt":
                    // The number prompt uses the reverse order: initial value first, then
                    // question. Index 0 must be a boxed double or null; any other type throws on
                    // the cast.
                    double? initNumberAnswer = (e.Arguments as object[])?.Length > 0 ? (double?)(e.Arguments as object[])[0] : null;
                    string numberQuestion = (e.Arguments as object[])?.Length > 1 ? (e.Arguments as object[])[1] as string : null;
                    using (NumberPrompt np = new NumberPrompt())
                    {
                        if (initNumberAnswer != null)
                        {
                            np.Number = initNumberAnswer.Value;
                        }

                        if (numberQuestion != null)
                        {
                            np.Text = numberQuestion;
                        }

                        if (np.ShowDialog() == DialogResult.OK)
                        {
                            e.ReturnValue = np.Number;
                        }
                    }

                    break;

                case "CreatePivotDB":
                    // Argument 0 is offered both as a RelationalConnection and as a Connection;
                    // the 'as' casts give null for whichever type it is not. This case ends with
                    // return instead of break, which has the same effect because nothing follows
                    // the switch.
                    e.ReturnValue = CreatePivotDB(workbook, (e.Arguments as object[])[0] as RelationalConnection, (e.Arguments as object[])[0] as Connection);
                    return;

                case "DeleteObject":
                    // A fresh CancelEventArgs lets DeleteObject veto the deletion. ReturnValue is
                    // true only when nothing cancelled it.
                    CancelEventArgs es = new System.ComponentModel.CancelEventArgs();
                    DeleteObject((e.Arguments as object[])[0], es, true);
                    e.ReturnValue = !es.Cancel;
                    break;

                case "LinkActivate":
                    // Argument 0 is the original LinkActivateRequiredEventArgs, so the link
                    // handler's result reaches the requester through that object's Value, not
                    // through ReturnValue.
                    LinkActivateRequiredEventArgs ee = (LinkActivateRequiredEventArgs)((object[])e.Arguments)[0];
                    Ctrl_LinkActivateRequired(sender, ee);
                    break;

                case "GetTaskPane":
                    string paneName = (string)((object[])e.Arguments)[0];
                    bool createIfNeeded = (bool)((object[])e.Arguments)[1];

                    TaskPane<UserInterface.Controls.TaskPanes.ContainerPane> wfTaskPane = null;
                    TaskPane<UserInterface.Controls.TaskPanes.WPFTaskPane> wpfTaskPane = null;

                    // Pane names map to either a Windows Forms container pane (ContainerPane,
                    // CommentsPane) or a WPF pane (the other four); any other name throws
                    // ArgumentException. createIfNeeded then chooses between GetPane, which may
                    // create the pane, and GetPaneIfCreated.
                    switch (paneName)
                    {
                        case "ContainerPane": wfTaskPane = TaskPaneFactory.ContainerPane; break;
                        case "CommentsPane": wfTaskPane = TaskPaneFactory.CommentsPane; break;
                        case "DimensionSlicerPane": wpfTaskPane = TaskPaneFactory.DimensionSlicerPane; break;
                        case "DashboardPane": wpfTaskPane = TaskPaneFactory.DashboardPane; break;
                        case "NewDashboardPane": wpfTaskPane = TaskPaneFactory.NewDashboardPane; break;
                        case "SMCFormattingPane": wpfTaskPane = TaskPaneFactory.SMCFormattingPane; break;
                        default: throw new ArgumentException("Unknown pane Type " + paneName);
                    }

                    if (wfTaskPane != null)
                    {
                        e.ReturnValue = createIfNeeded ? GetPane(wfTaskPane) : GetPaneIfCreated(wfTaskPane);
                    }
                    else if (wpfTaskPane != null)
                    {
                        e.ReturnValue = createIfNeeded ? GetPane(wpfTaskPane) : GetPaneIfCreated(wpfTaskPane);
                    }

                    break;

                case "OnConnectionAdded":
                    Connection conAdded = (Connection)(e.Arguments as object[])[0];
                    // The added connection is handed to OnConnectionAdded together with the set's
                    // current workbook, not a book taken from the arguments.
                    OnConnectionAdded(workbook, conAdded);
                    break;
            }
        }

        private void CubeCommentController_GetCommentServerEvent(object sender, GetCommentServerEventArgs e)
        {
            // The Lordanor tenant picker is used only for a Lordanor backend that does not publish
            // to TalmeVio; every other case uses the default server or the server picker.
            if (WhiteLabelController.IsLordanorBackend(WorkbookSet.LicenseCheck.WhiteLabelType) && !WorkbookSet.UserSettings.LordanorPublishToTalmeVio)
            {
                // A workbook that already has a comments server is never prompted, in either
                // branch, and keeps that server.
                if (string.IsNullOrEmpty(e.Workbook.CommentsWebServer))
                {
                    // Server and tenant start empty and are filled only by the picker's getresult
                    // callback.
                    string server = "";
                    string tenant = "";
                    //1. check if we have lordanor tenant details.
                    var result = FormExtensions.ShowDialog<ILordanorTenantPicker>(owner: null, getresult: (ILordanorTenantPicker f) =>
                    {
                        server = f.Server;
                        tenant = f.Tenant;
                    });
                    // Only a true dialog result stores a server; false or null leaves the workbook
                    // without one. For example, server "srv/" and tenant "t1" give "srv/t1",
                    // because the trailing slash is trimmed before the separator is added.
                    if (result == true)
                    {
                        //The full comment path needs to be the API Server + the Tenant ID
                        e.Workbook.CommentsWebServer = server.TrimEnd('/') + "/" + tenant;
                    }
                }
            }
            else
            {
                if (string.IsNullOrEmpty(e.Workbook.CommentsWebServer))
                {
                    // in case there is a default comment webserver defined in mmbi.config
                    if (!string.IsNullOrEmpty(WorkbookSet.UserSettings.DefaultCommentWebserver))
                    {
                        e.Workbook.CommentsWebServer = WorkbookSet.UserSettings.DefaultCommentWebserver;
                    }
                    // otherwise check if we've got any Intelligent Comment web-servers associated with this workbook
                    else
                    {
                        // When no default server is configured, the user picks one. Cancelling
                        // leaves the workbook's server empty.
                        using (CubeCommentsPickServer form = new CubeCommentsPickServer(this.WorkbookSet))
                        {
                            if (form.ShowDialog() == DialogResult.OK)
                            {
                                e.Workbook.CommentsWebServer = form.WebServer;
                            }
                        }
                    }
                }
            }
            // WebServer is always copied from the workbook, so it can still be null or empty if
            // every prompt was cancelled.
            e.WebServer = e.Workbook.CommentsWebServer;
        }

        /// <summary>
        /// Event handler that sets the intelligent comments returned from the XChange webserver
        /// </summary>
        /// <param name="e">Event Arguments</param>
        private void GridCommentController_GetComments(object sender, GetCommentEventArgs e)
        {
            // A collection is created up front and always assigned, so callers get an empty
            // collection rather than null when there is no server or no XML comes back.
            CubeCommentCollection comments = new CubeCommentCollection();

            var webserver = CubeCommentController.GetCommentWebServer(e.Workbook);

            if (!string.IsNullOrEmpty(webserver))
            {
                var repositoryService = ServiceProvider.Current.GetInstance<IRepositoryService>();
                string xml = null;

                // Keyed requests go to one of two by-key calls, and only the descendant variant
                // also sends the default members. Unkeyed requests send the single key plus the
                // grid members' XML. Each call is blocked on with GetAwaiter().GetResult(), which
                // holds this thread and rethrows the original exception rather than an
                // AggregateException.
                if (e.HasCommentKeys)
                {
                    if (e.IncludeDescendents)
                    {
                        xml = repositoryService.GetCubeCommentsWithDescByKeyAsync(webserver, e.CommentKeys, e.MergeComments, e.ExactMatch, e.DefaultMembers).GetAwaiter().GetResult();
                    }
                    else
                    {
                        xml = repositoryService.GetCubeCommentsByKeyAsync(webserver, e.CommentKeys, e.MergeComments, e.ExactMatch).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    xml = repositoryService.GetCubeCommentsAsync(webserver, e.CommentKey, e.GridMembers.Xml, e.IncludeDescendents, e.MergeComments).GetAwaiter().GetResult();
                }


                // Empty or null XML leaves the collection untouched instead of assigning an empty
                // string to it.
                if (!string.IsNullOrEmpty(xml))
                {
                    comments.Xml = xml;
                }
            }
            e.Comments = comments;
        }

        /// <summary>
        /// Handler for anytime a workbook is removed from the workbookset.
        /// Handles clean up that should happen when a workbook is shutdown
        /// </summary>
        private void WorkbookSet_InvalidWorkbookRemoved(object sender, EventArgs e)
        {
            // After a workbook is removed, both the slicer controller registry and the freestyle
            // report controller registry drop entries that are no longer valid.
            DimensionSlicerControllerCollection.Instance.PruneInvalidItems();
            TalmeVio.Controller.FreestyleReportControllerCollection.PruneInvalidEntries(WorkbookSet);
        }

        /// <summary>
        /// Initialises the data engine to do cube/data comparisons when a
        /// new workbook is opened.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The Event args</param>
        private void WorkbookSet_NewWorkbook(object sender, TalmeVio.Excel.Model.WorkbookSet.NewWorkbookEventArgs e)
        {
            // The Power Pivot controller is created only on Excel version 14.0 or later, and only
            // when the user setting enables Power Pivot connections.
            if (WorkbookSet.ExcelVersion >= 14.0 && WorkbookSet.UserSettings.EnablePowerPivotConnections)
            {
                // start the Power Pivot controller
                new PowerPivotController(WorkbookSet.DataEngine, e.Workbook, e.Workbook.ExcelWorkbook, Application);
            }

            CheckColourProfiles(e.Workbook);

            // Slicer layout uses the set's horizontal DPI.
            e.Workbook.DimensionSlicers.SetDpi(WorkbookSet.DpiX);

            // The open option is read from the Excel workbook. RunQueries and DesignMode attach
            // AfterReadXml handlers, so their work runs after the book's stored XML has been read,
            // not at this point. Other options attach nothing.
            TalmeVio.Excel.Model.WorkbookSet.OpenOptions opt = TalmeVio.Excel.Model.WorkbookSet.GetOpenOption(e.Workbook.ExcelWorkbook);

            if (opt == TalmeVio.Excel.Model.WorkbookSet.OpenOptions.RunQueries)
            {
                e.Workbook.AfterReadXml += (object sender2, EventArgs e2) => { Workbook_AfterReadXml(e.Workbook); };
            }

            if (opt == TalmeVio.Excel.Model.WorkbookSet.OpenOptions.DesignMode)
            {
                e.Workbook.AfterReadXml += (object sender2, EventArgs e2) => { e.Workbook.DesignMode = true; };
            }

            // BeforeRequests is hooked for every new workbook regardless of the open option. The
            // lambda captures e.Workbook so the handler knows which book issued the requests.
            e.Workbook.QueryEngine.BeforeRequests += (object _, QueryEngine.RequestTypesEventArg e2) => { QueryEngine_BeforeRequests(e.Workbook, e2); };
        }

        /// <summary>
        /// Called before any queries of a certain type are executed. Allows us to force an early login prompt.
        /// </summary>
        private void QueryEngine_BeforeRequests(Workbook workbook, QueryEngine.RequestTypesEventArg e)
        {
            // Handle early logins for comments, so we aren't surprised in the middle of a bunch of query calls
            // later.
            if (e.HasCommentQueries)
            {
                // The version call is blocked on and its result discarded. Its purpose is to
                // exercise authentication against the comment server once, before the batch of
                // comment queries runs.
                _logger.Information("Checking authentication for comment queries");
                var repositoryService = ServiceProvider.Current.GetInstance<IRepositoryService>();
                repositoryService.GetVersionAsync(CubeCommentController.GetCommentWebServer(workbook), false).GetAwaiter().GetResult();
            }
        }

        private void LogFormulaException(object sender, FormulaQueryExceptionEventArgs e)
        {
            // Any exception from recording the entry is swallowed, so this logging cannot
            // interrupt the query that raised the exception. Entries are timestamped with local
            // time from DateTime.Now.
            try
            {
                // Tuple of the exception and the time
                WorkbookSet.QueryExceptions.Add(Tuple.Create(e, DateTime.Now));
            }
            catch
            {
                /// We don"t care if this fails, if it does debugging just won't be quite as nice
            }
        }

        /// <summary>
        /// Gets the path of the main TalmeVio folder in
        /// the application data folder
        /// </summary>
        /// <returns>The path string</returns>
        internal static string GetAppDataPath(bool blnLocalAppData)
        {
            // The flag chooses the local application data folder when true and the roaming one
            // when false. A vendor folder and then a product folder are appended beneath it, and
            // each level is created if it does not yet exist, so the returned path always exists.
            string appData =
                Environment.GetFolderPath(blnLocalAppData ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData);

            appData += "\\TalmeVio Ltd";

            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }

            appData += "\\TalmeVio Excel Edition";

            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }

            return appData;
        }

        /// <summary>
        /// Gets the path to the folder for the images. Will make the folder
        /// if it doesn't currently exist
        /// </summary>
        private string GetSmallMultipleImagesPath()
        {
            // Images live under the local, non-roaming product folder, in an Images subfolder that
            // is created on demand.
            string appData = GetAppDataPath(true);

            appData += "\\Images";

            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }

            return appData;
        }


        private string GetChromiumPath()
        {
            // The configured Chromium path is used only if it is non-blank and names an existing
            // folder. Otherwise the roaming product folder is returned; for example, a setting
            // that names a deleted folder falls back to that path, which GetAppDataPath creates if
            // needed.
            if (string.IsNullOrWhiteSpace(WorkbookSet.UserSettings.ChromiumPath) ||
                !Directory.Exists(WorkbookSet.UserSettings.ChromiumPath))
            {
                return GetAppDataPath(false);
            }

            return WorkbookSet.UserSettings.ChromiumPath;
        }
    }
}
