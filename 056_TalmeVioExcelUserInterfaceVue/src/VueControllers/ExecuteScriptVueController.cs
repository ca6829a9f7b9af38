/*
 * Routes requests from a script-running web page to a shared view model, and answers each request
 * with a JSON string. The constructor maps routes to handlers, and routes that await view-model
 * work go into AsyncHandlers. A typical run is: pick a connection, list scripts, start a script,
 * supply parameters (file parameters are read from disk), submit them, then download result files.
 * Each step reads state that earlier calls left in the view model. On Lordanor connections,
 * InitForm opens a SignalR listener, and its messages are pushed to the page through the
 * SetMessage event.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Lordanor;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.VueControllers;
using static TalmeVio.ViewModel.ExecuteScriptViewModel;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    /// <summary>
    /// handles requests from the ExecuteScriptForm
    /// </summary>
    public class ExecuteScriptVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        /// <summary>
        /// Holds all form state between requests, such as the selected script, parameters, results
        /// and visibility flags.
        /// </summary>
        private ExecuteScriptViewModel _viewmodel = null;
        /// <summary>
        /// Optional instruction; when present, InitForm runs or prepares it at once instead of
        /// waiting for the page.
        /// </summary>
        private ExecutableScriptInstruction _instr = null;
        /// <summary>
        /// Only created by InitForm on Lordanor connections; kept as a field so the listener
        /// outlives that call.
        /// </summary>
        private LordanorSignalR signalR;
        /// <summary>
        /// Captured when the controller is constructed, not when messages arrive.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public ExecuteScriptVueController(ApplicationContext ctx, ExecuteScriptViewModel vm, ExecutableScriptInstruction instr = null)
            : base(ctx, new VueController(ctx)) // null base controller so that only our version of CloseForm() will be used, and not ViewFormController.CloseForm()
        {
            _viewmodel = vm;
            _instr = instr;

            // Adds a child controller alongside this controller's own route handlers.
            Controllers.Add(new ConnectionVueController(ctx));

            Handlers.Add("/setconnection", args => SetConnection(args.parms));
            Handlers.Add("/getscripts", args => GetScripts());
            // Async because it awaits StartScript; synchronous routes reply at once.
            AsyncHandlers.Add("/startscript", args => RunScript(args.parms));
            Handlers.Add("/downloadresult", args => DownloadResult(args.parms));

            Handlers.Add("/closeform", args => Close());

            Handlers.Add("/pickfile", args => PickFile(args.parms));
            AsyncHandlers.Add("/parametersok", args => ParametersOk());

            AsyncHandlers.Add("/initform", args => InitForm());

            Handlers.Add("/pickscript", args => PickScript(args.parms));
        }

        string Close()
        {
            return ((VueController)_ctrl).CloseForm(false, _viewmodel); // when embedded in Excel as a Custom Task Pane, don't close the form
        }

        string SetConnection(Dictionary<string, string> query)
        {
            // A missing connId key throws before parsing, and a non-numeric value falls through to
            // the exception below.
            if (int.TryParse(query["connId"], out int connId))
            {
                var conn = _viewmodel.Connections.FirstOrDefault(c => c.ConnectionID == connId);
                // An unknown numeric id leaves the current connection in place but still reports
                // success; for example, connId=7 with no match returns "Set connection 7".
                if (conn != null)
                {
                    _viewmodel.Connection = conn;
                }
                return JsonConvert.SerializeObject("Set connection " + connId);
            }

            throw new Exception("Invalid connection ID");
        }

        string GetScripts()
        {
            // The flag chooses between a nested folder tree and a flat list of scripts.
            if (_viewmodel.DisplayScriptsInFolders)
            {
                return JsonConvert.SerializeObject(_viewmodel.ScriptFolders.Select(folder => GetScriptFolderJson(folder)));
            }

            return JsonConvert.SerializeObject(_viewmodel.Scripts.Select(script => GetScriptJson(script)));
        }

        /// <summary>
        /// Recursive: a folder carries its converted children, and a script becomes a "file" leaf.
        /// Any other item type yields null, which appears as a JSON null inside a children array.
        /// </summary>
        object GetScriptFolderJson(ListItemViewModelBase item)
        {
            if (item is ListItemWithChildrenViewModelBase itemWithChildren)
            {
                return new { item.Name, item.Caption, children = itemWithChildren.Children.Select(child => GetScriptFolderJson(child)), type = "folder" };
            }
            else if (item is ExecutableScriptViewModel script)
            {
                return GetScriptJson(script);
            }

            return null;
        }

        object GetScriptJson(ExecutableScriptViewModel script)
        {
            return new { script.Name, script.Caption, type = "file" };
        }

        async Task<string> RunScript(Dictionary<string, string> query)
        {
            if (query.TryGetValue("script", out string scriptname) && !string.IsNullOrEmpty(scriptname))
            {
                // Looks up the name only in the flat Scripts list, so a name sent from the folder
                // tree must also exist there. An unknown name leaves SelectedScript null and ends
                // in the exception.
                _viewmodel.SelectedScript = _viewmodel.Scripts.FirstOrDefault(s => s.Name == scriptname);
                if (_viewmodel.SelectedScript != null)
                {
                    // Both flags are cleared first, so the reply shows only what StartScript
                    // itself makes visible.
                    _viewmodel.ResultsVisible = _viewmodel.ParametersVisible = false;
                    await _viewmodel.StartScript();

                    var json = GetScriptResultJson();
                    return JsonConvert.SerializeObject(json);
                }
            }

            throw new Exception("No script selected");
        }

        object GetScriptResultJson()
        {
            // Each part is null unless its flag is set, so the page receives results, parameters,
            // both or neither.
            return new { res = _viewmodel.ResultsVisible ? GetResultJson(_viewmodel.Results) : null, parms = _viewmodel.ParametersVisible ? GetParametersJson(_viewmodel.Parameters) : null };
        }

        object GetParametersJson(ExecuteScriptParametersViewModel parameters)
        {
            return parameters.Parameters.Select(p => new { p.Name, p.Caption, p.IsFile });
        }

        object GetResultJson(ExecuteScriptResultViewModel result)
        {
            // A file's index is its position in the list; DownloadResult uses that position
            // together with the name to find it again.
            return new { exception = result.HasException ? result.Exception : null, result.Message, files = result.HasFiles ? result.Files.Select((f, i) => new { name = f.Name, index = i }) : null };
        }

        string DownloadResult(Dictionary<string, string> query)
        {
            // int.Parse throws on a non-numeric index, and a missing key also throws.
            int index = int.Parse(query["index"]);
            if (index >= 0 && index < _viewmodel.Results.Files.Count)
            {
                string name = query["name"];
                var file = _viewmodel.Results.Files[index];
                // The name must match too, so an index from an older result list is rejected. For
                // example, index 1 with name "a.csv", while Files[1] is now "b.csv", returns
                // "Could not find file".
                if (file != null && file.Name == name)
                {
                    DownloadResult(file);
                    return JsonConvert.SerializeObject("Downloaded " + file.Name);
                }
            }

            return JsonConvert.SerializeObject("Could not find file");
        }

        void DownloadResult(ExecutableScriptResult.File file)
        {
            var fileBytes = file.Content;
            // Falls back to a default name when the result file has none.
            var filename = file.Name ?? "download.dat";

            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = filename,
                Filter = "All files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool; a cancelled or closed dialog writes nothing.
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllBytes(dlg.FileName, fileBytes);
            }
        }

        string PickFile(Dictionary<string, string> query)
        {
            int index = int.Parse(query["index"]);
            if (index >= 0 && index < _viewmodel.Parameters.Parameters.Count)
            {
                var parm = _viewmodel.Parameters.Parameters[index];
                if (parm != null)
                {
                    var filePath = "";

                    // The first callback configures the picker; the second runs on acceptance and
                    // captures the chosen path. A cancel skips to the exception at the end.
                    if (FormExtensions.ShowDialog<IFilePicker>(f =>
                    {
                        f.ForWriting = false;
                        f.FileExtensions = ["All Files|*.*"];
                    },
                    f =>
                    {
                        filePath = f.Filename;
                    }) == true)
                    {
                        // The whole file is loaded into the parameter's value; only the bare file
                        // name goes back to the page.
                        var bytes = File.ReadAllBytes(filePath);
                        var filename = Path.GetFileName(filePath);
                        parm.Value = bytes;
                        return JsonConvert.SerializeObject(filename);
                    }
                }
            }

            throw new Exception("Could not find parameter for file");
        }

        /// <summary>
        /// DistinctBy keeps the first parameter for each name, so ToDictionary does not throw when
        /// two parameters share a name.
        /// </summary>
        async Task<string> ParametersOk()
        {
            // queue up model parameter values that will override the triggers/script defaults
            var variables = _viewmodel.Parameters.Parameters
                .DistinctBy(x => x.Name)
                .ToDictionary(x => x.Name, x => new ObjectVariable { Name = x.Name, Value = x.Value } as IVariable);
            // After this, a further /parametersok needs a fresh StartScript, which builds new
            // parameters.
            _viewmodel.Parameters = null; // clear this because it has been used
            _viewmodel.ParametersVisible = false;
            // Results are made visible before execution, so GetScriptResultJson includes them in
            // the reply.
            _viewmodel.ResultsVisible = true;
            await _viewmodel.ExecuteScript(variables);

            var json = GetScriptResultJson();
            return JsonConvert.SerializeObject(json);
        }

        /// <summary>
        /// Null when the view model, its connection or the inner object is missing, or when the
        /// inner object is not a Connection.
        /// </summary>
        Connection Connection => _viewmodel?.Connection?.Connection as Connection;

        bool IsLordanor => _viewmodel != null && _viewmodel.Connection != null && Connection != null && Connection.Type.IsLordanor();

        /// <summary>
        /// initialize the form from the instruction given
        /// </summary>
        /// <returns></returns>
        async Task<string> InitForm()
        {
            // Without an instruction, the page receives only the ShowExecuteButton flag.
            if (_instr != null)
            {
                if (IsLordanor)
                {
                    signalR = new LordanorSignalR(dhl.DataEngine, Connection);
                    // Each server message goes to the page; a message for this batch also clears
                    // the view model's Running flag.
                    signalR.Message += (s, e) =>
                    {
                        InvokeSetMessage(e.Data);
                    };
                    // The listener is started before Execute, so progress messages raised by the
                    // run can arrive.
                    await signalR.StartAsync();

                    // On Lordanor connections the instruction runs at once and its progress comes
                    // through SignalR; parameters are not offered for editing.
                    await _viewmodel.Execute(Connection, _instr, true);
                    // An anonymous object binds to the object overload, so this status is sent
                    // straight to the page without batch filtering.
                    InvokeSetMessage(new { statusMessage = TalmeVio.Resources.TextResources.GetString("RunScriptStarted") });
                }
                else
                {
                    // Other connections start the script normally, then prefill matching
                    // parameters from the instruction's variables by name. Variables with no
                    // matching parameter are ignored.
                    await _viewmodel.StartScript();

                    foreach (var v in _instr.Variables)
                    {
                        var p = _viewmodel.Parameters.Parameters.FirstOrDefault(p => p.Name == v.Key);
                        if (p != null)
                            p.Value = v.Value;
                    }
                }

                // The reply carries the current result/parameter JSON plus the selected script, so
                // the page can show which script was run.
                return JsonConvert.SerializeObject(new { res = GetScriptResultJson(), script = GetScriptJson(_viewmodel.SelectedScript) });
            }

            return JsonConvert.SerializeObject(_viewmodel.ShowExecuteButton);
        }

        public event EventHandler<EventArgs<object>> SetMessage;

        /// <summary>
        /// The payload is wrapped as { message }, so the page always reads a message property.
        /// </summary>
        void InvokeSetMessage(object message)
        {
            SetMessage?.Invoke(this, new EventArgs<object>(new { message }));
        }

        void InvokeSetMessage(ToastNotification msg)
        {
            // The dispatcher captured when the controller was created belongs to the UI thread, so
            // this is marshalled there from whichever thread raised the event.
            _dispatcher.Invoke(() =>
            {
                // only pass through the message if it is for this particular batch
                if (_viewmodel.ExecuteResult is CalcScriptResult calcResult && IsRelevantMessage(calcResult))
                {
                    // Progress is sent only for successes, while alertMessage carries every
                    // relevant message. Any relevant message, success or failure, clears Running.
                    InvokeSetMessage(new { progress = msg.Type == ToastType.Success ? new { statusMessage = msg.Message } : null, alertMessage = msg.Message });
                    _viewmodel.Running = false;
                }

                bool IsRelevantMessage(CalcScriptResult calcResult) =>
                    // calc level messages don't have a OperationId, so for those just identify messages received since we ran this script
                    calcResult.BatchId == null ? msg.Message == "Calculation has finished." || msg.Message == "Calculation execution failed." :
                    // calc batch level progress messages do have an OperationId, to identify the batch, so use that to only show messages for our batch
                    msg.OperationId == calcResult.BatchId;
            });
        }

        string PickScript(Dictionary<string, string> query)
        {
            // An unknown name sets SelectedScript to null, yet AcceptEdit still runs and the reply
            // still says "Picked".
            _viewmodel.SelectedScript = _viewmodel.Scripts.FirstOrDefault(s => s.Name == query["scriptname"]);

            _viewmodel.AcceptEdit();
            return JsonConvert.SerializeObject("Picked " + query["scriptname"]);
        }
    }
}
