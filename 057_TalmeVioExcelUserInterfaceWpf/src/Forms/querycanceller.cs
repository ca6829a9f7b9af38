/*
 * Shows a modal please-wait dialog while a data engine query runs, and cancels the query if the
 * user presses the dialog's button. Factory.Wait starts a BackgroundWorker that sleeps for the
 * wait timeout. Then, unless the caller has already disposed the returned handle, the worker opens
 * the dialog on the WPF dispatcher thread. Disposing the handle requests worker cancellation and,
 * if the dialog is showing, closes it with a true result so the query is left running. A false
 * result from the dialog cancels the query.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Core.Interop;
using TalmeVio.Data;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for QueryCanceller.xaml
    /// </summary>
    public partial class QueryCanceller : Window
    {
        private QueryCanceller(string caption, string buttonText)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new QueryCancellerViewModel(caption, buttonText));
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Brings the dialog to the front once its content has been drawn.
            Activate();
        }

        public class Factory : IQueryCanceller
        {
            /// <summary>
            /// Handle of the host application window, which is brought back to the foreground when
            /// disposal closes the dialog.
            /// </summary>
            private IntPtr _appHwnd;

            public Factory(IntPtr appHwnd)
            {
                _appHwnd = appHwnd;
            }

            /// <summary>
            /// Shows 'Please wait' message box which on user cancel will kill off the query in the provided data engine after the wait timeout.
            /// </summary>
            /// <param name="de">Data engine.</param>
            /// <param name="waitTimeout">The timeout to display wait box.</param>
            /// <param name="caption">The text the quick cancel box should display.</param>
            /// <param name="buttonText">The text for the cancel button.</param>
            /// <returns></returns>
            public IDisposable Wait(DataEngine de, int waitTimeout = -1, string caption = null, string buttonText = null)
            {
                // The caller disposes the returned handle when the query finishes; until then the
                // worker may still open the dialog. A waitTimeout of zero or less shows the dialog
                // with no delay.
                var worker = new BackgroundWorker();

                // One object serves as both the worker's argument and the returned handle, so
                // Dispose and the worker share the same _disposed flag and Form.
                var args = new QueryCancellerArgument(worker, de, _appHwnd, waitTimeout, caption, buttonText); ;
                worker.DoWork += args.WaitOnLongRunningQuery;
                // Cancellation support must be on, or CancelAsync in Dispose throws instead of
                // setting CancellationPending.
                worker.WorkerSupportsCancellation = true;
                worker.RunWorkerAsync(args);

                return args;
            }
        }

        private class QueryCancellerArgument : IDisposable
        {
            private BackgroundWorker _worker;
            private DataEngine _dataEngine;
            private IntPtr _appHwnd;
            private int _waitTimeout;
            private string _caption;
            private string _buttonText;
            private bool _disposed;

            /// <summary>
            /// Set only while the dialog is open on the UI thread, so that Dispose can close it; it
            /// is null at all other times.
            /// </summary>
            internal QueryCanceller? Form { get; set; }

            internal QueryCancellerArgument(BackgroundWorker worker, DataEngine de, IntPtr appHwnd, int waitTimeout, string? caption, string? buttonText)
            {
                _worker = worker;
                _dataEngine = de;
                _appHwnd = appHwnd;
                _waitTimeout = waitTimeout;
                _caption = caption;
                _buttonText = buttonText;
            }

            public void Dispose()
            {
                // After the first call, further calls do nothing.
                if (!_disposed)
                {
                    StopLongRunningCancellation();
                    _disposed = true;
                }
            }

            private void StopLongRunningCancellation()
            {
                if (_worker != null)
                {
                    _worker.CancelAsync();

                    if (Form != null)
                    {
                        // A true DialogResult makes ShowDialog return true, and the worker's
                        // callback then leaves the query running.
                        Form.DialogResult = true;
                        DllImports.SetForegroundWindow(_appHwnd.ToInt32());
                    }
                }
            }

           internal void WaitOnLongRunningQuery(object? sender, DoWorkEventArgs e)
            {
                // This is the same instance as this, passed in through RunWorkerAsync.
                var args = (QueryCancellerArgument)e.Argument;

                // The sleep runs on the worker thread, so the UI stays free during the delay. For
                // example, with a timeout of 2000 the dialog appears only if the handle has not
                // been disposed after about two seconds.
                if (args._waitTimeout > 0)
                {
                    Thread.Sleep(args._waitTimeout);
                }

                // A Dispose during the sleep sets CancellationPending, so the dialog is never
                // shown.
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Invoke blocks the worker until the dialog closes, because the window has to be
                // created and shown on the dispatcher thread.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        var w = new QueryCanceller(_caption, _buttonText);

                        try
                        {
                            args.Form = w;

                            // A second check for a Dispose that arrives after the cancellation
                            // check but before this code runs on the UI thread.
                            if (!_disposed)
                            {
                                var result = w.ShowDialog();

                                if (result == false) // User pressed the Cancel button i.e. the query needs cancelling
                                {
                                    _dataEngine.Cancel();
                                }
                            }
                        }
                        finally
                        {
                            // Cleared even if ShowDialog throws, so a later Dispose does not act
                            // on a finished window.
                            args.Form = null;
                        }

                        w.Close();
                    }));
            }
        }
    }
}
