using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using TalmeVio.Core.Interop;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    /*
     * Class to detect and store which is the current active form in Excel, then
     * hide any top level forms (modeless Wpf or Winforms) that share the same
     * top suface as the active Wpf form, calling SetActiveWindow to stop that preventing
     * modeless forms that share the same owner window being hidden from becoming active.
     */
    class SaveActiveWindow : ISaveActiveWindow
    {
        private IntPtr _activeWindow;
        private Window _activeWpfWindow;
        private bool _disposed = false;

        public SaveActiveWindow()
        {
            // Captured before anything is hidden, so that Dispose can reactivate the window that
            // was active when this object was created.
            _activeWindow = DllImports.GetActiveWindow();

            // We can get the active window by enumerating the list of currently active windows in
            // the application to find which is marked as being active (not the case if Excel is active)
            _activeWpfWindow = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            // If not, we will find from the hwnd provided by the GetActiveWindow Win32 API call.
            // However this seems to return the last window of the same thread, which can be comprised of several windows in this case.
            if (_activeWpfWindow == null && _activeWindow != IntPtr.Zero)
            {
                // FromHwnd gives null for a handle not hosted by WPF, such as an Excel or WinForms
                // window, so _activeWpfWindow stays null in that case.
                var rootVisual = HwndSource.FromHwnd(_activeWindow)?.RootVisual;
                _activeWpfWindow = rootVisual as Window;
            }
            // Finally, if neither of these approaches the guess is that the last
            // window in the Windows list is the one being used
            if (_activeWpfWindow == null)
            {
                // This is still null when no WPF window is open, and HideWindows then hides
                // nothing.
                _activeWpfWindow = Application.Current.Windows.OfType<Window>().LastOrDefault();
            }
        }

        public IDisposable HideWindows()
        {
            var hiddenWindows = new List<IDisposable>();

            // We now want to hide all windows up the chain that are probably part of
            // a set of windows that are linked together by Owner relationships,
            // which are initiatially WPF form, then WinForm then a handle.
            for (var toHide = HideWpfWindow.Hide(this._activeWpfWindow); toHide != null; toHide = toHide.HideOwner())
            {
                // Entries are kept in hiding order, from the active window up through its owners,
                // so HiddenWindows can undo them in reverse.
                hiddenWindows.Add(toHide);
            }
            // Returns null when nothing was hidden. A using block accepts null, but a direct
            // Dispose call needs a null check.
            return (hiddenWindows.Count == 0) ? null : new HiddenWindows(hiddenWindows);
        }

        public void Dispose()
        {
            // Dispose only reactivates the saved window and does it once. Hidden windows come back
            // only through the object returned by HideWindows.
            if (!_disposed)
            {
                DllImports.SetActiveWindow(_activeWindow);
                _disposed = true;
            }
        }

        // Simple class to dispose multiple hidden windows in reverse order with a single IDisposable
        class HiddenWindows : IDisposable
        {
            List<IDisposable> _wins;
            internal HiddenWindows(List<IDisposable> wins)
            {
                this._wins = wins;
            }

            public void Dispose()
            {
                // Reverse order restores the outermost owner first, then the windows it owns.
                for (int i = this._wins.Count - 1; i >= 0; i--)
                    this._wins[i].Dispose();
            }
        }

        // Hide a single WPF window by moving it off screen then later restoring
        class HideWpfWindow : IHideWindow
        {
            Window _wpfWindow;
            WindowState _originalState;
            double _originalLeft;

            private HideWpfWindow(Window wpfWindow)
            {
                this._wpfWindow = wpfWindow;
                // State and position are read before Hide changes them, because Dispose restores
                // exactly these values.
                this._originalState = this._wpfWindow.WindowState;
                this._originalLeft = this._wpfWindow.Left;
            }

            public static IHideWindow Hide(Window wpfWindow)
            {
                if (wpfWindow == null)
                {
                    return null;
                }
                var result = new HideWpfWindow(wpfWindow);
                // Normal is set before moving, because a maximized or minimized window does not
                // take its Left position on screen.
                wpfWindow.WindowState = WindowState.Normal;
                // The window stays shown and is only moved off screen, so it remains in the owner
                // chain.
                wpfWindow.Left = -10000;
                return result;
            }

            public IHideWindow HideOwner()
            {
                if (this._wpfWindow.Owner != null)
                {
                    return Hide(this._wpfWindow.Owner);
                }
                else
                {
                    var win = new WindowInteropHelper(this._wpfWindow);
                    // With no WPF Owner, the native owner handle may belong to a WinForms form.
                    // Any other owner ends the chain.
                    if (!(System.Windows.Forms.Control.FromHandle(win.Owner) is System.Windows.Forms.Form owner))
                    {
                        return null;
                    }

                    return HideWinFormsWindow.Hide(owner);
                }
            }

            public void Dispose()
            {
                // This undoes Hide in reverse: the position is restored first, then the state.
                this._wpfWindow.Left = this._originalLeft;
                this._wpfWindow.WindowState = this._originalState;
            }
        }

        // Hide a winforms window by making it invisible then restoring
        class HideWinFormsWindow : IHideWindow
        {
            System.Windows.Forms.Form _winformsForm;
            bool _originalVisibility;

            private HideWinFormsWindow(System.Windows.Forms.Form winformsForm)
            {
                this._winformsForm = winformsForm;
                this._originalVisibility = this._winformsForm.Visible;
            }

            public static IHideWindow Hide(System.Windows.Forms.Form winformsForm)
            {
                if (winformsForm == null)
                {
                    return null;
                }
                var result = new HideWinFormsWindow(winformsForm);
                // The original visibility is restored in Dispose, so a form that was already
                // hidden stays hidden.
                winformsForm.Visible = false;
                return result;
            }

            public IHideWindow HideOwner()
            {
                if (this._winformsForm.Owner != null)
                {
                    return Hide(this._winformsForm.Owner);
                }
                else
                {
                    // Without a managed Owner, the native owner is checked. Only a WPF window
                    // continues the chain, and any other handle ends it at the null below.
                    var owner = DllImports.GetOwnerWindow(this._winformsForm.Handle);
                    if (owner != IntPtr.Zero)
                    {
                        // GetOwnerWindow can either return a handle to a wpf window or winforms form, so
                        // detect which based on handle type.
                        var rootVisual = HwndSource.FromHwnd(owner)?.RootVisual;
                        if (rootVisual is Window ownerWpfWindow)
                        {
                            return HideWpfWindow.Hide(ownerWpfWindow);
                        }
                    }
                }
                return null;
            }

            public void Dispose()
            {
                this._winformsForm.Visible = this._originalVisibility;
            }
        }

        // Interface for anything of the possibly many types of windows that
        // can be part of the top level window hierarchy
        interface IHideWindow : IDisposable
        {
            // Return an hide the window that owns the current window if possible
            IHideWindow HideOwner();
        }
    }
}
