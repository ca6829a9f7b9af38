/*
 * Runs a script through an ExecuteScriptViewModel in "execute" mode and shows its progress text
 * and errors in a window. For Lordanor connections, Execute first opens a LordanorSignalR channel.
 * The text shown after the view model's Execute returns then comes from the "started" resource key
 * rather than "complete", and pushed notices decide when the run ends. All updates go through
 * SetMessage, which marshals onto the UI thread, so SignalR callbacks can call it safely from
 * other threads. The channel is disposed when the window closes.
 */
using System;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Lordanor;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ExecuteScriptProgress.xaml
    /// </summary>
    public partial class ExecuteScriptProgress : System.Windows.Window, IExecuteScriptProgress
    {
        private ApplicationContext _ctx;
        /// <summary>
        /// Created in Execute only for Lordanor connections and disposed in OnClosed; it stays null
        /// otherwise.
        /// </summary>
        LordanorSignalR signalR;

        private ExecuteScriptViewModel ViewModel => DataContext as ExecuteScriptViewModel;

        public ExecuteScriptProgress(ApplicationContext ctx)
        {
            _ctx = ctx;

            InitializeComponent();

	        WindowBase.InitialiseWindow(this, new ExecuteScriptViewModel(ctx, "execute"));
        }

        public async Task Execute(Connection connection, ExecutableScriptInstruction instr)
        {
            ExecuteScriptViewModel vm = ViewModel;

            try
            {
                // Resource key for the text shown once vm.Execute returns; it is switched to the
                // started key when a SignalR channel will report the end of the run.
                var postExecMessage = "RunScriptComplete";

                bool useSignalR = false;

                if (connection.Type.IsLordanor())
                {
                    signalR = new LordanorSignalR(_ctx.DataEngine, connection);
                    // A pushed notice that finishes this run marks it as no longer running, because
                    // with SignalR the final outcome arrives here rather than from the Execute call.
                    signalR.Message += (s, e) =>
                    {
                        SetMessage(e.Data);
                    };
                    // The channel is started before vm.Execute, so the Message handler is already
                    // listening while the script runs.
                    await signalR.StartAsync();
                    postExecMessage = "RunScriptStarted";
                    useSignalR = true;
                }

                await vm.Execute(connection, instr, useSignalR);
                SetMessage(TextResources.GetString(postExecMessage));
            }
            catch (Exception ex)
            {
                // Failures from starting the channel or running the script are turned into the
                // exception view model's message and shown in the error state.
                SetException(ex);
            }
        }

        /// <summary>
        /// Sets the detail text on the UI thread. With the default None state the error is cleared;
        /// with any other state the error is set to Error, carrying the same message.
        /// </summary>
        private void SetMessage(string message, ValidationViewModel.States state = ValidationViewModel.States.None)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                ViewModel.RunningScriptDetail = message;

                if (state == ValidationViewModel.States.None)
                {
                    ViewModel.ExecutionError.Clear();
                }
                else
                {
                    ViewModel.ExecutionError.State = ValidationViewModel.States.Error;
                    ViewModel.ExecutionError.Message = message;
                }
            }));
        }

        /// <summary>
        /// Handles a pushed notice. It updates the window and ends the run only when the current
        /// result is a CalcScriptResult that this notice finishes; all other notices are ignored.
        /// </summary>
        private void SetMessage(ToastNotification msg)
        {
            Dispatcher.Invoke(() =>
            {
                // Runs inside Dispatcher.Invoke, so the nested SetMessage call below invokes again
                // from the UI thread and executes at once.
                if (ViewModel.ExecuteResult is CalcScriptResult calcResult
                    && isCalcFinished(calcResult))
                {
                    // Error toasts show in the error state; any other toast type clears the error.
                    var state = msg.Type == ToastType.Error 
                        ? ValidationViewModel.States.Error 
                        : ValidationViewModel.States.None;

                    SetMessage(msg.Message, state);
                    ViewModel.Running = false;
                }
                
                // Without a batch id, the notice matches by the literal finished or failed texts.
                // With a batch id, the notice's OperationId must equal it: for example, batch 42
                // with operation 42 ends the run, while a notice for batch 43 is ignored.
                bool isCalcFinished(CalcScriptResult calcResult)
                {
                    if (calcResult.BatchId is null)
                    {
                        return msg.Message == "Calculation has finished." 
                               || msg.Message == "Calculation execution failed.";
                    }
                    return msg.OperationId == calcResult.BatchId;
                }
            });
        }

        private void SetException(Exception ex)
        {
            ExceptionViewModel exVm = new ExceptionViewModel(_ctx);
            exVm.SetException(ex);
            SetMessage(exVm.Message, ValidationViewModel.States.Error);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The SignalR connection exists only for Lordanor connections, hence the null check.
            signalR?.Dispose();
            base.OnClosed(e);
        }
    }
}
