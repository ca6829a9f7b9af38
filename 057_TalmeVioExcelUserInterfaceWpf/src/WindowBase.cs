using System;
using System.Windows;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf
{
    /// <summary>
    /// What every WPF window of the add-in does on creation: the WPF counterpart of the WinForms BaseForm (055). It
    /// restores and saves the window's layout in <see cref="FormInfo"/> and binds the window to its view model.
    /// </summary>
    public static class WindowBase
    {
        /// <summary>
        /// While this is null, no window restores or saves its layout.
        /// </summary>
        public static FormInfo FormInfo { get; set; } // must be set by the consuming application

        /// <summary>
        /// Prepares a window built by InitializeComponent; a null view model is bound later through InitialiseViewModel.
        /// </summary>
        public static void InitialiseWindow(this Window window, ViewModelBase viewModel = null)
        {
            SetIcon(window, false);
            window.SourceInitialized += (s, e) => RestoreLayout(window);
            window.Closing += (s, e) => SaveLayout(window);
            if (viewModel != null)
                InitialiseViewModel(window, viewModel);
        }

        /// <summary>
        /// Makes the view model the window's DataContext; the view model's CloseView closes the window, setting the
        /// dialog result when the window was shown modally.
        /// </summary>
        public static void InitialiseViewModel(this Window window, ViewModelBase viewModel)
        {
            if (viewModel != null)
            {
                viewModel.CloseAction = result =>
                {
                    try
                    {
                        if (result.HasValue)
                        {
                            window.DialogResult = result;
                            return;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // not shown as a dialog
                    }
                    window.Close();
                };
            }
            window.DataContext = viewModel;
        }

        /// <summary>
        /// The windows are owned by Excel: they show no icon of their own and, unless <paramref name="showInTaskbar"/>,
        /// no task bar button.
        /// </summary>
        public static void SetIcon(this Window window, bool showInTaskbar)
        {
            window.Icon = null;
            window.ShowInTaskbar = showInTaskbar;
        }

        private static void RestoreLayout(Window window)
        {
            PersistedFormInfo info;
            if (FormInfo == null || !FormInfo.Forms.TryGetValue(window.GetType().FullName, out info) || info.WindowBounds.IsEmpty)
                return;
            var bounds = info.WindowBounds;
            // a window lying entirely off screen keeps its designed position
            if (!new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                .IntersectsWith(new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height)))
                return;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = bounds.X;
            window.Top = bounds.Y;
            if (window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip)
            {
                window.Width = bounds.Width;
                window.Height = bounds.Height;
                if (info.WindowState == (int)WindowState.Maximized)
                    window.WindowState = WindowState.Maximized;
            }
        }

        private static void SaveLayout(Window window)
        {
            if (FormInfo == null)
                return;
            var key = window.GetType().FullName;
            PersistedFormInfo info;
            if (!FormInfo.Forms.TryGetValue(key, out info))
            {
                info = new PersistedFormInfo { Name = key };
                FormInfo.Forms.Add(key, info);
            }
            // the normal-size rectangle is kept when the window is maximised or minimised
            var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
            info.WindowBounds = new System.Drawing.Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
            info.WindowState = window.WindowState == WindowState.Maximized ? (int)WindowState.Maximized : (int)WindowState.Normal;
        }
    }
}
