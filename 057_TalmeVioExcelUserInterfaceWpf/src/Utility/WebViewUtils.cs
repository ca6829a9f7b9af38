/*
 * Clears WebView2 cookies and logs WebView2 process failures. ClearWebView2Cookies hosts a
 * WebView2 control in a modal window placed off screen. The window's Loaded handler creates an
 * environment whose user data folder is "Edge" under the configured ChromiumPath, initialises the
 * control, hooks failure logging and deletes all cookies. Whatever the outcome, it disposes the
 * control and closes the window.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalmeVio.Core;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{

    public static class WebViewUtils
    {
        /// <summary>
        /// Set to null in the handler's finally block, so it holds a window only while a clear is
        /// running.
        /// </summary>
        private static System.Windows.Window _browserForm = null;
        public static void ClearWebView2Cookies()
        {

            _browserForm = new System.Windows.Window() { Top = -1000, Left = -1000 };
            WebView2 webBrowser2 = new WebView2();
            _browserForm.Content = webBrowser2;

            _browserForm.Loaded += async (s, e) =>
            {
                try
                {
                    string tempFolder = Path.Combine(ServiceProvider.Current.GetInstance<string>("ChromiumPath"), "Edge");
                    CoreWebView2EnvironmentOptions environmentOptions = ServiceProvider.Current.GetInstance<CoreWebView2EnvironmentOptions>();
                    // A null browser folder lets WebView2 find its installed runtime; the cookie
                    // store being cleared is the one in the Edge user data folder.
                    var objcoreWebView2Environment = await CoreWebView2Environment.CreateAsync(null, tempFolder, environmentOptions);
                    await webBrowser2.EnsureCoreWebView2Async(objcoreWebView2Environment);
                    OnAfterEnsureCoreWebView2Async(webBrowser2.CoreWebView2);
                    await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync("https://login.microsoftonline.com");
                    webBrowser2.CoreWebView2.CookieManager.DeleteAllCookies();
                    await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync("https://login.microsoftonline.com");
                }
                catch
                {
                    //fail silently - doesn't really matter if it fails
                    _browserForm.Top = -1000;
                    _browserForm.Left = -1000;
                }
                finally
                {
                    try
                    {
                        webBrowser2.Dispose();
                        _browserForm.Close();
                    }
                    finally
                    {
                        _browserForm = null;
                    }
                }
            };
            // ShowDialog blocks until the Loaded handler closes the window, so the method returns
            // only after the clearing attempt has ended.
            _browserForm?.ShowDialog();
        }

        public static void OnAfterEnsureCoreWebView2Async(CoreWebView2 webView2Core)
        {
            // Removing before adding keeps the handler attached at most once, even when called
            // repeatedly for the same CoreWebView2.
            webView2Core.ProcessFailed -= WebView2Core_ProcessFailed;
            webView2Core.ProcessFailed += WebView2Core_ProcessFailed;
        }

        private static void WebView2Core_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            var log = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            try
            {
                log.Error("WebView2Core ProcessFailed with exit code {ExitCode}, reason {Reason}, kind {ProcessFailedKind}, process {ProcessDescription}.",
                e.ExitCode, e.Reason, e.ProcessFailedKind, e.ProcessDescription);
                if (e.FrameInfosForFailedProcess != null)
                {
                    foreach (var info in e.FrameInfosForFailedProcess)
                    {
                        log.Error("{Name}", info.Name);
                        log.Error("{Source}", info.Source);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while logging is itself logged instead of escaping the event handler.
                log.Error(ex, "Error logging in WebView2Core_ProcessFailed.");
            }
        }
    }

}
