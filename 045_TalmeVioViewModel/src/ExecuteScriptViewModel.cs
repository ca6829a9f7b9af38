/*
 * Lets the user choose a script exposed by a multi-dimensional connection and run it. Choosing a
 * connection reloads the script list, shown flat or as a folder tree. Running first fetches the
 * script's parameter definitions on a background task. A script with no parameters runs at once;
 * otherwise a parameter panel is shown and the run continues when it closes. The result or
 * exception is unpacked into a results view model. While a run is in progress, the Executing flag
 * disables the commands. A separate Execute method runs a prepared instruction and tracks it
 * through the Running flag instead.
 */
namespace TalmeVio.ViewModel
{
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.ViewModel.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Collections;
    using Data;
    using Data.AnalysisServices;
    using Data.Access;
    using Forms;
    using Model;
    using Serilog;
    using View;
    using ViewModels;

    /// <summary>
    /// View model for executing scripts .
    /// </summary>
    public class ExecuteScriptViewModel : ViewModelBase
    {
        /// <summary>
        /// Expected to be "pick" or "execute"; it is only read by CanOK, and any other value leaves
        /// OK always enabled.
        /// </summary>
        private string _mode;

        /// <summary>
        /// Create a new ExecuteScriptViewModel.
        /// </summary>
        /// <param name="ctx">The application context.</param>
        /// <param name="mode">Execute mode, "pick" or "execute"</param>
        public ExecuteScriptViewModel(ApplicationContext ctx, string mode)
            : base(ctx)
        {
            _mode = mode;

            // Find Enabled multi-dimensional connections
            Connections = new ObservableCollection<ConnectionViewModelBase>(
                from c in Context.Workbook.Connections
                where DatabaseCapabilities.Enabled(DataEngine, c, DatabaseCapabilities.Capabilities.ExecutableScripts)
                select new MultiDimensionalConnectionViewModel(Context, c));

            // Must be created before Connection is assigned on the next line, because the
            // Connection setter calls LoadScripts, which clears this collection.
            Scripts = new ObservableCollection<ExecutableScriptViewModel>();

            // With no enabled connections this yields null, which equals the current backing
            // field, so the setter does nothing and no scripts are loaded.
            Connection = Connections.FirstOrDefault();

            // Cancel is disabled while a script is executing; OK is enabled according to the mode,
            // as decided in CanOK.
            Cancel = new RelayCommand(_ => CancelEdit(), CanCancel);

            OK = new RelayCommand(_ => AcceptEdit(), CanOK);

            IsCancelVisible = false;

            // Both commands share CanExecuteScript. Their enabled state is re-queried when
            // Executing changes, through CommandManager.InvalidateRequerySuggested.
            RunScript = new AsyncCommand(StartScript, CanExecuteScript);
            SaveScript = new RelayCommand(SaveScriptToWorkbook, CanExecuteScript);
            SelectedScriptByFolderChanged = new RelayCommand(OnSelectedScriptByFolderChanged);

            // Cleared at the start of each run and filled with the exception message when starting
            // or running a script fails.
            ExecutionError = new ValidationViewModel();
        }

        /// <summary>
        /// Run the script.
        /// </summary>
        public ICommand RunScript { get; private set; }

        /// <summary>
        /// Save the script to the workbook.
        /// </summary>
        public ICommand SaveScript { get; private set; }

        private bool _showExecuteButton;

        /// <summary>
        /// Gets or sets whether the Execute command should be shown.
        /// </summary>
        public bool ShowExecuteButton
        {
            get
            {
                return this._showExecuteButton;
            }

            set
            {
                if (this.ShowExecuteButton != value)
                {
                    this._showExecuteButton = value;
                    this.OnPropertyChanged("ShowExecuteButton");
                }
            }
        }

        /// <summary>
        /// Gets or sets the list of connections.
        /// </summary>
        public ObservableCollection<ConnectionViewModelBase> Connections { get; set; }

        private ConnectionViewModelBase _connection;

        /// <summary>
        /// Gets or sets the script query connection.
        /// </summary>
        public ConnectionViewModelBase Connection
        {
            get
            {
                return _connection;
            }

            set
            {
                if (value != Connection)
                {
                    _connection = value;
                    OnPropertyChanged(nameof(Connection));

                    // Every change of connection rebuilds Scripts, ScriptFolders and
                    // DisplayScriptsInFolders from the new connection.
                    LoadScripts();
                }
            }
        }

        private bool _displayScriptsInFolders;

        /// <summary>
        /// Gets or sets whether scripts should be displayed in folders.
        /// </summary>
        public bool DisplayScriptsInFolders
        {
            get => _displayScriptsInFolders;
            set => CompareAndUpdate(ref _displayScriptsInFolders, value);
        }

        private ObservableCollection<ExecutableScriptViewModel> _scripts;

        /// <summary>
        /// Gets or sets the available scripts.
        /// </summary>
        public ObservableCollection<ExecutableScriptViewModel> Scripts
        {
            get => _scripts;
            set => CompareAndUpdate(ref _scripts, value);
        }

        /// <summary>
        /// Holds the folder tree built in LoadScripts, or null when the scripts are shown as a flat
        /// list.
        /// </summary>
        private ObservableCollection<ListItemViewModelBase> _scriptFolders;

        /// <summary>
        /// Gets or sets the available scripts grouped by folder.
        /// </summary>
        public ObservableCollection<ListItemViewModelBase> ScriptFolders
        {
            get => _scriptFolders;
            set => CompareAndUpdate(ref _scriptFolders, value);
        }

        private ExecutableScriptViewModel _selectedScript;

        /// <summary>
        /// Gets or sets the selected script.
        /// </summary>
        public ExecutableScriptViewModel SelectedScript
        {
            get
            {
                return _selectedScript;
            }

            set
            {
                CompareAndUpdate(ref _selectedScript, value);
            }
        }

        private bool _executing;

        /// <summary>
        /// Gets or sets whether currently waiting for a scprit to execute.
        /// </summary>
        public bool Executing
        {
            get
            {
                return _executing;
            }

            set
            {
                if (value != _executing)
                {
                    _executing = value;
                    OnPropertyChanged(nameof(Executing));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Command to select a script.
        /// </summary>
        public ICommand SelectedScriptByFolderChanged { get; private set; }

        /// <summary>
        /// Walks the folder tree depth-first for the selected node, descending only into
        /// ListItemWithChildrenViewModelBase children. Only a selected script node matches, so when
        /// a folder is selected, or nothing is, SelectedScript becomes null.
        /// </summary>
        private void OnSelectedScriptByFolderChanged(object a)
        {
            var selectedItem = ScriptFolders.FindRecursive(
                x => x.IsSelected && x is ExecutableScriptViewModel,
                x => (x as ListItemWithChildrenViewModelBase)?.Children ?? Enumerable.Empty<ListItemViewModelBase>());

            SelectedScript = selectedItem as ExecutableScriptViewModel;
        }

        /// <summary>
        /// If Connection is null, the list is only cleared; ScriptFolders and
        /// DisplayScriptsInFolders keep their previous values.
        /// </summary>
        private void LoadScripts()
        {
            Scripts.Clear();

            try
            {
                if (Connection != null)
                {
                    // The last OrderBy makes the caption the primary key. Enumerable.OrderBy is a
                    // stable sort, so scripts with equal captions stay in name, cube and catalog
                    // order. For example, two scripts both captioned "Load" come out with "A"
                    // before "B" by SCRIPT_NAME.
                    foreach (var s in DataEngine.GetExecutableScripts((TalmeVio.Data.Connection)Connection.Connection)
                        .OrderBy(s => s["SCRIPT_NAME"])
                        .ThenBy(s => s["CUBE_NAME"])
                        .ThenBy(s => s["CATALOG_NAME"])
                        .OrderBy(s => s["SCRIPT_CAPTION"]))
                    {
                        var script = new ExecutableScriptViewModel
                        {
                            Database = s["CATALOG_NAME"],
                            Cube = s["CUBE_NAME"],
                            Name = s["SCRIPT_NAME"],
                            Caption = s["SCRIPT_CAPTION"]
                        };

                        // DISPLAY_FOLDER is optional in the returned rows, so it is read with
                        // TryGetValue; an empty value leaves DisplayFolder unset.
                        if (s.TryGetValue("DISPLAY_FOLDER", out var displayFolder)
                            && !displayFolder.IsNullOrEmpty())
                        {
                            script.DisplayFolder = displayFolder;
                        }

                        Scripts.Add(script);
                    }

                    // The folder view is used only if every script has a folder; one script
                    // without a folder makes the whole list flat. With no scripts at all, All
                    // returns true, so an empty tree is built and the folder view is switched on.
                    if (Scripts.All(s => !s.DisplayFolder.IsNullOrEmpty()))
                    {
                        var manager = new DisplayFolderManager<ExecutableScriptViewModel>('\\', ';');
                        manager.AddRange(Scripts);

                        var itemsByFolder = new ObservableCollection<ListItemViewModelBase>();

                        // The tree is filled into a fresh collection and assigned afterwards, so
                        // the bound ScriptFolders changes once rather than per item.
                        AddItems(manager, itemsByFolder);

                        ScriptFolders = itemsByFolder;
                        DisplayScriptsInFolders = true;
                    }
                    else
                    {
                        ScriptFolders = null;
                        DisplayScriptsInFolders = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error from the data engine is shown in a message box; Scripts keeps whatever
                // rows were added before the failure.
                FormExtensions.MessageBox(ex);
            }
        }

        /// <summary>
        /// Recursively mirrors the manager's hierarchy: each folder becomes a node with a folder
        /// image, and its sub-manager fills that node's Children.
        /// </summary>
        private void AddItems(DisplayFolderManager<ExecutableScriptViewModel> manager, ObservableCollection<ListItemViewModelBase> itemsByFolder)
        {
            foreach (var folder in manager.GetFolders())
            {
                var folderItem = new ListItemWithChildrenViewModelBase(Context, folder.Key, image: "folder");
                itemsByFolder.Add(folderItem);

                AddItems(folder.Value, folderItem.Children);
            }

            // Scripts at this level are added after all sub-folders, so folders are listed ahead
            // of loose scripts.
            foreach (var item in manager.GetLeafNodes())
            {
                itemsByFolder.Add(item);
            }
        }

        /// <summary>
        /// Command to save the script to the XL Cubed workbook.
        /// </summary>
        /// <param name="o">Sender.</param>
        public void SaveScriptToWorkbook(object o)
        {
        }

        /// <summary>
        /// Starts <see cref="ExecuteScript"/> or passes the script on to <see cref="GetParameterValues"/> if the script has parameters.
        /// </summary>
        /// <returns>Task object.</returns>
        public async Task StartScript()
        {
            // Any failure here, including fetching the parameter definitions, is logged and shown
            // through ExecutionError rather than the results view.
            try
            {
                var conn = Connection.Connection as TalmeVio.Data.Connection;
                var script = SelectedScript;
                if (conn == null || script == null)
                {
                    return;
                }

                List<Dictionary<string, string>> scriptparameters = null;

                // Fetching the definitions runs on a thread-pool task; the rest of this method
                // continues on the awaiting context once it completes.
                await Task.Factory.StartNew(() =>
                {
                    // This is a long-running process so needs async access
                    scriptparameters = DataEngine.GetExecutableScriptParameters(conn, script.Name);
                });

                // With no parameters the script runs immediately, with no parameter dictionary.
                if (scriptparameters.Count == 0)
                {
                    await ExecuteScript();
                    return;
                }

                // This returns without running the script; the run resumes in Parameters_Closed
                // once the user closes the parameter panel.
                GetParameterValues(scriptparameters);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting parameters for script {@script}", SelectedScript?.Name);
                ExecutionError.State = ValidationViewModel.States.Error;
                ExecutionError.Message = ex.Message;
            }
        }

        private bool _parametersVisible;

        /// <summary>
        /// Gets or sets whether parameter list is shown.
        /// </summary>
        public bool ParametersVisible
        {
            get
            {
                return _parametersVisible;
            }

            set
            {
                CompareAndUpdate(ref _parametersVisible, value);
            }
        }

        private ExecuteScriptParametersViewModel _parameters;

        /// <summary>
        /// Gets or sets the script parameters.
        /// </summary>
        public ExecuteScriptParametersViewModel Parameters
        {
            get
            {
                return _parameters;
            }

            set
            {
                CompareAndUpdate(ref _parameters, value);
            }
        }

        /// <summary>
        /// Create the parameter entry dialog.
        /// </summary>
        /// <param name="scriptparameters">The script parameter definitions.</param>
        private void GetParameterValues(List<Dictionary<string, string>> scriptparameters)
        {
            try
            {
                Parameters = new ExecuteScriptParametersViewModel(Context, scriptparameters);
                // The handler is attached to each new parameters view model; Parameters_Closed
                // then decides whether the script runs.
                Parameters.Closed += Parameters_Closed;
                ParametersVisible = true;
            }
            catch (Exception ex)
            {
                this.Logger.Error(ex, "Error in GetParameterValues");
                FormExtensions.MessageBox(ex);
            }
        }

        /// <summary>
        /// Execute script when parameters are filled in. Called on close of parameter dialog.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private async void Parameters_Closed(object sender, EventArgs e)
        {
            // Runs as an async void event handler. A cancelled panel is just hidden, and nothing
            // is executed.
            ParametersVisible = false;

            if (Parameters.ParametersOK)
            {
                // Duplicate parameter names are reduced to the first entry, so ToDictionary cannot
                // throw on a repeated key. Each value is wrapped as an ObjectVariable.
                var parameters = Parameters.Parameters
                    .DistinctBy(x => x.Name).ToDictionary(x => x.Name, x => new ObjectVariable { Name = x.Name, Value = x.Value } as IVariable);

                // Cleared before awaiting, so the finished panel is dropped while the script runs.
                Parameters = null;

                await ExecuteScript(parameters);
            }
        }

        /// <summary>
        /// Execute the script.
        /// </summary>
        public async Task ExecuteScript(Dictionary<string, IVariable> parameters = null)
        {
            // Declared outside the try so that the catch block can log the instruction; it is
            // still null if the failure happens before it is built.
            ExecutableScriptInstruction instr = null;
            try
            {
                ExecutionError.Clear();

                // Set before the early return below; the finally block resets it even on that
                // path.
                Executing = true;

                var conn = Connection.Connection as Data.Connection;
                var script = SelectedScript;
                if (conn == null || script == null)
                {
                    return;
                }

                instr = new ExecutableScriptInstruction()
                {
                    Database = script.Database,
                    Cube = script.Cube,
                    ScriptName = script.Name
                };

                if (parameters != null)
                {
                    foreach (var variable in parameters)
                    {
                        // Parameters are copied by name into the instruction's variables,
                        // overwriting any entry with the same key.
                        instr.Variables[variable.Key] = variable.Value;
                    }
                }

                // ExecuteNonQuery runs on a background task. Its result is stored in
                // ExecuteResult, which HandleScriptResult then reads.
                await Task.Factory.StartNew(() =>
                {
                    ExecuteResult = DataEngine.ExecuteNonQuery(conn, instr);
                });

                HandleScriptResult();
            }
            catch (Exception ex)
            {
                // A failed run both sets ExecutionError and opens the results view carrying the
                // exception.
                Logger.Error(ex, "Error running script {@script}", instr);
                ExecutionError.State = ValidationViewModel.States.Error;
                ExecutionError.Message = ex.Message;
                HandleScriptResult(ex);
            }
            finally
            {
                // Always runs, so the commands disabled by Executing are re-enabled after success,
                // failure or the early return.
                Executing = false;
            }
        }

        /// <summary>
        /// SaveScript is also gated by this check, and it does not depend on the mode.
        /// </summary>
        private bool CanExecuteScript(object o) => !Executing && SelectedScript != null;

        private bool CanCancel(object o) => !Executing;

        /// <summary>
        /// In "execute" mode OK waits for a run to finish; in "pick" mode it needs a chosen script.
        /// For example, _mode "pick" with SelectedScript null disables OK.
        /// </summary>
        private bool CanOK(object o)
        {
            if (_mode == "execute")
            {
                return !Executing;
            }
            else if (_mode == "pick")
            {
                return SelectedScript != null;
            }

            return true;
        }

        #region Execution methods

        /// <summary>
        /// Gets or sets whether script is currently running.
        /// </summary>
        public bool Running
        {
            get
            {
                return _running;
            }

            set
            {
                if (Running != value)
                {
                    _running = value;
                    OnPropertyChanged("Running");
                }
            }
        }

        private bool _running;

        /// <summary>
        /// Set or get caption of currently running script.
        /// </summary>
        public string RunningScriptCaption
        {
            get
            {
                return this._runningScriptCaption;
            }

            set
            {
                if (RunningScriptCaption != value)
                {
                    _runningScriptCaption = value;
                    OnPropertyChanged("RunningScriptCaption");
                }
            }
        }

        /// <summary>
        /// Get or set the details for the running script.
        /// </summary>
        public string RunningScriptDetail
        {
            get
            {
                return this._runningScriptDetail;
            }

            set
            {
                if (RunningScriptDetail != value)
                {
                    _runningScriptDetail = value;
                    OnPropertyChanged("RunningScriptDetail");
                }
            }
        }

        private string _runningScriptCaption;

        private string _runningScriptDetail;

        /// <summary>
        /// Gets the execute result.
        /// </summary>
        public object ExecuteResult { get; private set; }

        /// <summary>
        ///  Executes a non query defined by the <see cref="CustomInstruction"/>  as a job.
        /// </summary>
        /// <param name="conn">The connection to use when executing the query.</param>
        /// <param name="instr">The CustomInstruction to execute.</param>
        /// <param name="completesAsync">Gets whether we should be showing results. In this context we have executed a job asynchronously from a schedule.</param>
        public async Task Execute(TalmeVio.Data.Connection conn, ExecutableScriptInstruction instr, bool completesAsync)
        {
            try
            {
                // Unlike ExecuteScript, this path tracks progress through Running and
                // RunningScriptCaption, and a failure only sets ExecutionError without opening the
                // results view.
                ExecutionError.Clear();

                RunningScriptCaption = instr.ScriptName;
                Running = true;

                await Task.Factory.StartNew(() =>
                {
                    ExecuteResult = DataEngine.ExecuteNonQuery(conn, instr);
                });

                HandleScriptResult();
            }
            catch (Exception ex)
            {
                ExecutionError.State = ValidationViewModel.States.Error;
                ExecutionError.Message = ex.Message;
            }
            finally
            {
                // When the job completes asynchronously, Running is left true after this method
                // returns.
                if (!completesAsync)
                {
                    Running = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// A collection of error messages which occurred while trying to run the script or execution error messages.
        /// </summary>
        public ValidationViewModel ExecutionError { get; private set; }

        private ExecuteScriptResultViewModel _results;

        public ExecuteScriptResultViewModel Results
        {
            get
            {
                return _results;
            }

            set
            {
                CompareAndUpdate(ref _results, value);
            }
        }

        private bool _resultsVisible;

        public bool ResultsVisible
        {
            get
            {
                return _resultsVisible;
            }

            set
            {
                CompareAndUpdate(ref _resultsVisible, value);
            }
        }

        /// <summary>
        /// Each run gets a new results object; its Closed event hides the results view.
        /// </summary>
        private ExecuteScriptResultViewModel CreateExecResults()
        {
            var results = new ExecuteScriptResultViewModel();
            results.Closed += Results_ResultsClosed;
            return results;
        }

        /// <summary>
        /// Used for failed runs: the results show only the exception.
        /// </summary>
        private void HandleScriptResult(Exception ex)
        {
            var results = CreateExecResults();
            results.Exception = ex;
            Results = results;
            ResultsVisible = true;
        }

        /// <summary>
        /// Unpacks ExecuteResult into the new results object before publishing it and making it
        /// visible.
        /// </summary>
        private void HandleScriptResult()
        {
            var results = CreateExecResults();
            HandleScriptResult(results, ExecuteResult);

            Results = results;
            ResultsVisible = true;
        }

        private void Results_ResultsClosed(object sender, EventArgs e)
        {
            ResultsVisible = false;
        }

        /// <summary>
        /// Walks the result recursively by type. Nested enumerables are flattened, and objects of
        /// any other type, or null, are ignored. Every message overwrites the previous one, so only
        /// the last survives, while files accumulate. For example, a list holding a Message with
        /// text "Done" and a File gives Message "Done" and one file.
        /// </summary>
        private static void HandleScriptResult(ExecuteScriptResultViewModel results, object o)
        {
            // The string check must come before IEnumerable: a string is enumerable and would
            // otherwise be walked character by character.
            if (o is string message)
            {
                results.Message = message;
            }
            else if (o is System.Collections.IEnumerable enumerable)
            {
                foreach (var oo in enumerable)
                {
                    HandleScriptResult(results, oo);
                }
            }
            else if (o is ExecutableScriptResult.Message oMessage)
            {
                results.Message = oMessage.MessageText;
            }
            else if (o is ExecutableScriptResult.File oFile)
            {
                results.Files.Add(oFile);
            }
        }

        /// <summary>
        /// ViewModel for an executable script.
        /// </summary>
        public class ExecutableScriptViewModel : ListItemViewModelBase, IDisplayFolderedMetadata
        {
            public string Database { get; set; }

            public string Cube { get; set; }

            /// <summary>
            /// Falls back to the localized "None" in parentheses when the script has no cube.
            /// </summary>
            public string CubeCaption => !Cube.IsNullOrEmpty() ? Cube : $"({this.GetString("None")})";

            public string DisplayFolder { get; set; }
        }
    }
}
