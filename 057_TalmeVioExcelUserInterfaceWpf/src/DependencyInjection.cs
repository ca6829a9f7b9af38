using System;
using System.Reflection;
using Autofac;
using UiHookEventArgs = TalmeVio.ViewModel.DependencyInjection.UiHookEventArgs;

namespace TalmeVio.Excel.UserInterface.Wpf
{
    /// <summary>
    /// Registers the WPF forms and user controls with Autofac, like the WinForms (055) and Vue (056) injections, and passes
    /// the WPF forms' requests for the host's UI (pick a range, a colour, a query…) to the add-in through UiHookEvent.
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// Registers every WPF IForm and IUserControl type (this namespace: the library also holds the WinForms and Vue
        /// screens, which their own injections register) under the interfaces it implements. The white-label type and the
        /// new-UI setting are those the add-in starts with.
        /// </summary>
        public static void Inject(string whiteLabelType, bool useNewUI)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyTypes(thisAssembly).Where(t => IsWpf(t) && t.IsAssignableTo<TalmeVio.ViewModel.Forms.IForm>()).AsImplementedInterfaces();
            builder.RegisterAssemblyTypes(thisAssembly).Where(t => IsWpf(t) && t.IsAssignableTo<TalmeVio.ViewModel.Interfaces.IUserControl>()).AsImplementedInterfaces();
            ServiceProvider.RegisterTypes(builder);
        }

        private static bool IsWpf(Type t) => t.Namespace != null && t.Namespace.StartsWith(typeof(DependencyInjection).Namespace, StringComparison.Ordinal);

        /// <summary>Raised when a WPF form needs the host's UI; the handler sets the args' ReturnValue.</summary>
        public static event EventHandler<UiHookEventArgs> UiHookEvent;

        /// <summary>Asks the host to run <paramref name="method"/>; returns what the last handler left, or null with no handler.</summary>
        internal static object OnUiHookEvent(object sender, string method, params object[] args)
        {
            var handler = UiHookEvent;
            if (handler == null)
                return null;
            var eventArgs = new UiHookEventArgs(method, args);
            handler(sender, eventArgs);
            return eventArgs.ReturnValue;
        }
    }
}
