using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel.Forms
{
    public static class FormExtensions
    {
        /// <summary>
        /// Raised when the user has interacted with the form.
        /// Raising it clears the <see cref="MessageBoxesDisabledUntilInteraction"/> flag.
        /// </summary>
        public static event EventHandler UserInteractionOccurred;


        /// <summary>
        /// Called when an interaction has occurred somewhere in the form.
        /// Use this to set the "interaction complete" even as true.
        /// </summary>
        public static void OnUserInteractionOccurred() => UserInteractionOccurred?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Any user interaction re-enables message boxes that were paused until interaction.
        /// </summary>
        static FormExtensions()
        {
            // Listen for when the user interacts with the form.
            UserInteractionOccurred += (o, e) => MessageBoxesDisabledUntilInteraction = false;
        }

        /// <summary>
        /// Guaranteed message boxes disabled.
        /// Used during data refresh.
        /// </summary>
        public static bool MessageBoxesDisabledByFormula { get; set; }

        /// <summary>
        /// Disabled until the user has interacted with the form.
        /// This is set during the form close while a handler is looking for a message.
        /// </summary>
        public static bool MessageBoxesDisabledUntilInteraction { get; set; }

        /// <summary>
        /// True if all message boxes disabled.
        /// </summary>
        public static bool MessageBoxesDisabled => MessageBoxesDisabledByFormula || MessageBoxesDisabledUntilInteraction;

        /// <summary>
        /// Shows a message box derived from an <see cref="IForm"/>.
        /// </summary>
        /// <param name="text">Text to show</param>
        /// <param name="caption">Optional caption, defaults to application name</param>
        /// <param name="yesNoButtons">Yes and no buttons displayed</param>
        /// <param name="icon">Icon of the message box.</param>
        /// <param name="warn">When given, true asks a yes/no question under a warning icon and false reports an error.</param>
        public static bool? MessageBox(string text, string caption = null, bool yesNoButtons = false, MessageBoxImage icon = MessageBoxImage.None, bool? warn = null)
        {
            if (warn.HasValue)
            {
                yesNoButtons = warn.Value;
                icon = warn.Value ? MessageBoxImage.Warning : MessageBoxImage.Error;
            }
            var buttons = yesNoButtons ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            return MessageBox(text, caption, buttons, icon);
        }

        /// <summary>
        /// Shows a message box derived from an <see cref="IForm"/>.
        /// </summary>
        /// <param name="text">Text to show</param>
        /// <param name="caption">Caption of the message box.</param>
        /// <param name="buttons">Buttons on the message box.</param>
        /// <param name="icon">icon to show on the message box</param>
        public static bool? MessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon = MessageBoxImage.None)
        {
            // Returns null, not false, so callers can tell a suppressed box from a No or Cancel
            // answer.
            if (MessageBoxesDisabled)
                return null;

            return ShowDialog<IMessageBox>(frm =>
            {
                // A null caption falls back to the add-in name.
                frm.Caption = caption ?? TextResources.AddinName;
                frm.Text = text;
                frm.Button = buttons;
                frm.Icon = icon;
            });
        }

        /// <summary>
        /// Shows the dialog of type <typeparamref name="T2"/> if <paramref name="useT2"/> else <typeparamref name="T1"/>.
        /// At all times, the correct type needs to be indicated in the method's generic types.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="useT2"></param>
        /// <param name="configure"></param>
        /// <param name="getresult"></param>
        /// <param name="owner"></param>
        /// <param name="getcancel"></param>
        /// <returns></returns>
        public static bool? ShowDialog<T1, T2>(this bool useT2, Action<T1> configure = null, Action<T1> getresult = null, IntPtr? owner = null, Action<T1> getcancel = null)
            where T1 : IForm
            where T2 : T1
        {
            // The delegates are cast down to T2; an Action<T1> does not convert to Action<T2>, so
            // the cast yields null and that callback is dropped when useT2 is true.
            if (useT2)
                return ShowDialog<T2>(configure as Action<T2>, getresult as Action<T2>, owner, getcancel as Action<T2>);
            return ShowDialog<T1>(configure, getresult, owner, getcancel);
        }

        /// <summary>
        /// Shows a dialog obtained from the DI container.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="configure"></param>
        /// <param name="owner"></param>
        public static bool? ShowDialog<T>(Action<T> configure = null, Action<T> getresult = null, IntPtr? owner = null, Action<T> getcancel = null)
            where T : IForm
        {
            // Get an IForm instance.
            var frm = ServiceProvider.Current.GetInstance<T>();

            // Show it, dispose after the end.
            try { return ShowDialogCore(frm, configure, getresult, owner, getcancel); }
            finally { (frm as IFormCleanup)?.CleanUpForm(); }
        }

        /// <summary>
        /// Shows a dialog from the DI container on behalf of the caller (a view-model or control);
        /// the caller only makes the call read as this.ShowDialog.
        /// </summary>
        public static bool? ShowDialog<T>(this object caller, Action<T> configure, Action<T> getresult = null, IntPtr? owner = null, Action<T> getcancel = null)
            where T : IForm
            => ShowDialog<T>(configure, getresult, owner, getcancel);

        /// <summary>
        /// The main method.
        /// </summary>
        private static bool? ShowDialogCore<T>(T frm, Action<T> configure, Action<T> getresult, IntPtr? owner, Action<T> getcancel) where T : IForm
        {
            // Configure with the window owner for graceful close and minimise.
            ServiceProvider.Current.GetInstance<IFormConfigurer>().Configure(frm, owner);

            // Log.
            var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            logger.Debug("{caller} Showing dialog {type}", logger.CallerName(), frm.GetType().FullName);

            // Record the exception thrown while loading.
            Exception loadingException = null;

            // Handle loading while using Vue.
            var vfrm = frm as IVueForm;
            // Vue forms can only be configured once loaded, so configuration moves into the Loaded
            // handler; other forms are configured before showing.
            if (vfrm != null)
            {
                vfrm.Loaded += async (s, e) =>
                {
                    try
                    {
                        // Configure.
                        if (configure is Func<T, Task> taskconfigure)
                        {
                            logger.Verbose("{caller} configuring IVueForm async", logger.CallerName());
                            await taskconfigure(frm);
                        }
                        else
                        {
                            logger.Verbose("{caller} configuring IVueForm", logger.CallerName());
                            configure?.Invoke(frm);
                        }

                        // Run post-loads, Vue first.
                        vfrm.PostLoad?.Invoke();
                        // Synchronous post-load runs before the async one.
                        var post = vfrm.PostLoadAsync?.Invoke(); if (post != null) await post;
                    }
                    catch (Exception ex)
                    {
                        // Stash the exception and close the form to prevent ShowDialog.
                        loadingException = ex;
                        // Closing ends the modal loop so ShowDialog returns and the stored
                        // exception can be rethrown below.
                        vfrm.Close();
                    }
                };
            }
            else
            {
                // Not a Vue form, configure immediately.
                logger.Verbose("{caller} configuring non-Vue form", logger.CallerName());
                configure?.Invoke(frm);
            }

            // Show.
            var result = frm.ShowDialog();

            // If there was an exception, rethrow on main thread.
            if (loadingException != null)
            {
                logger.Error(loadingException, "Error while opening form of type {formType}", typeof(T).FullName);
                // Wrapped in a new exception so the throw comes from the ShowDialog caller's
                // thread with the original kept as inner.
                throw new Exception(loadingException.Message, loadingException);
            }

            // Synchronise on result.
            if (result == true && getresult != null)
            {
                logger.Verbose("{caller} calling getresult", logger.CallerName());
                getresult(frm);
            }
            else if (result == false && getcancel != null)
            {
                logger.Verbose("{caller} calling getcancel", logger.CallerName());
                getcancel(frm);
            }

            return result;
        }

        /// <summary>
        /// Shows a dialog obtained from the DI container and awaits the result handler.
        /// </summary>
        public static async Task<bool?> ShowDialogAsync<T>(Action<T> configure = null, Func<T, Task> getresult = null, IntPtr? owner = null)
            where T : IForm
        {
            // Get an IForm instance.
            var frm = ServiceProvider.Current.GetInstance<T>();

            try
            {
                // Configure.
                ServiceProvider.Current.GetInstance<IFormConfigurer>().Configure(frm, owner);

                // Optionally log.
                var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                logger.Debug("{caller} Showing dialog {type}", logger.CallerName(), frm.GetType().FullName);

                // Configure.
                if (configure != null)
                {
                    // Vue forms can only be configured once loaded.
                    if (frm is IVueForm vfrm)
                        vfrm.Loaded += (s, e) => configure(frm);
                    else
                        configure(frm);
                }

                // Show.
                var ok = frm.ShowDialog();

                // Synchronise on result.
                if (ok == true && getresult != null)
                {
                    logger.Verbose("{caller} calling getresult", logger.CallerName());
                    // Unlike ShowDialog, the result handler is awaited before the form is cleaned
                    // up.
                    await getresult(frm);
                }

                return ok;
            }
            finally { (frm as IFormCleanup)?.CleanUpForm(); }
        }

        /// <summary>
        /// Shows an exception message box derived from an <see cref="IForm"/>.
        /// </summary>
        /// <param name="ex">Exception to show.</param>
        public static bool? MessageBox(this Exception ex, string messageOverride = null)
        {
            // The exception is logged even when message boxes are disabled.
            ServiceProvider.Current.GetInstance<ITalmeVioLogger>().Error(ex, "FormExtensions showing Exception with message {message}", messageOverride);

            if (MessageBoxesDisabled)
                return null;

            return ShowDialog<IExceptionMessageBox>(f =>
            {
                f.Exception = ex;
                f.SetMessageOverride(messageOverride);
            });
        }

        /// <summary>
        /// Shows an input box derived from an <see cref="IForm"/>.
        /// </summary>
        /// <param name="prompt"></param>
        /// <returns>null if cancel clicked</returns>
        public static string ShowPrompt(string prompt, string existingValue = null)
        {
            string result = null;
            // Any result other than OK, including null from a closed window, yields null.
            if (ShowDialog<IPromptText>(f =>
            {
                f.Prompt = prompt;
                f.Result = existingValue;
            },
            f =>
            {
                result = f.Result;
            }) != true)
                result = null;
            return result;
        }

        /// <summary>
        /// Displays a query cancel form and displays the query being executed to the user
        /// Closes as soon as the disposable is cleaned, or immediately if the query returns within a certain time frame
        /// </summary>
        /// <param name="de">Actual data engine that the query will run over</param>
        /// <param name="waitTimeout">Length of the wait before a form will appear, will disappear as soon as the disposable is cleaned (typically at the end of the query)</param>
        /// <param name="caption">Title of the query wait window, if not specified it will be the AddinName</param>
        /// <param name="buttonText">Text of the query wait button, if not specified it will be cancel</param>
        /// <returns>Disposable containing a call back that will close the form as soon as the call is disposed</returns>
        public static System.IDisposable ShowQueryCanceller(DataEngine de, int waitTimeout = -1, string caption = null, string buttonText = null)
        {
            // waitTimeout defaults to -1; what that value means is up to the query canceller.
            return ServiceProvider.Current.GetInstance<IQueryCanceller>().Wait(de, waitTimeout, caption, buttonText);
        }
    }
}
