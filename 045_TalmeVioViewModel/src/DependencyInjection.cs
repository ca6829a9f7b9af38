/*
 * Registers view-model types in an Autofac ContainerBuilder and passes the builder to
 * ServiceProvider. Also offers a static event through which view-model code can ask the UI to
 * perform a named method and return a value.
 */
using System;
using Autofac;

namespace TalmeVio.ViewModel
{
    public static class DependencyInjection
    {
        public static void Inject()
        {
            var builder = new ContainerBuilder();
            // Registered as itself, so the container builds an ApplicationContext from its
            // constructor's dependencies when one is resolved.
            builder.RegisterType<ApplicationContext>();
            builder.RegisterType<Repository.ViewModel.WorkbookConnectionRepository>().As<Repository.ViewModel.IConnectionRepository>();
            ServiceProvider.RegisterTypes(builder);
        }

        public static event EventHandler<UiHookEventArgs> UiHookEvent;

        /// <summary>
        /// Returns null when nothing is subscribed. All subscribers share one args object, so the
        /// last one to set ReturnValue determines the result.
        /// </summary>
        internal static object OnUiHookEvent(object sender, string method, params object[] args)
        {
            var handler = UiHookEvent;
            if (handler != null)
            {
                var eventArgs = new UiHookEventArgs(method, args);
                handler(sender, eventArgs);
                return eventArgs.ReturnValue;
            }
            return null;
        }

        public class UiHookEventArgs : EventArgs
        {
            public string Method { get; private set; }

            public object[] Arguments { get; private set; }

            /// <summary>
            /// Filled in by a UiHookEvent handler and read back by OnUiHookEvent after all handlers
            /// have run.
            /// </summary>
            public object ReturnValue { get; set; }

            public UiHookEventArgs(string method, params object[] args)
            {
                this.Method = method;
                this.Arguments = args;
            }
        }
    }
}
