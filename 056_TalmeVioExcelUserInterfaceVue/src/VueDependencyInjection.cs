using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using static TalmeVio.ViewModel.DependencyInjection;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;

using Autofac;
using DIAutofac = Autofac;

namespace TalmeVio.Excel.UserInterface.Vue
{
    /// <summary>
    /// Register the interfaces with Autofac
    /// </summary>
    public static class VueDependencyInjection
    {
        /// <summary>
        /// Register all abstract interfaces with Autofac
        /// </summary>
        public static void Inject()
        {
            // Only types defined in this assembly are scanned, so forms and user controls from
            // other assemblies are not registered here. The assembly also holds the WinForms and WPF screens: only this
            // namespace's are registered here.
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            DIAutofac.ContainerBuilder containerBuilder = new DIAutofac.ContainerBuilder();

            // Register a Class with all it's interfaces
            // Register all Forms 
            containerBuilder.RegisterAssemblyTypes(thisAssembly)
                .Where(t => t.Namespace != null && t.Namespace.StartsWith(typeof(VueDependencyInjection).Namespace, StringComparison.Ordinal) && t.IsAssignableTo<TalmeVio.ViewModel.Forms.IForm>())
                .AsImplementedInterfaces();
            containerBuilder.RegisterAssemblyTypes(thisAssembly)
                 // Register all UserControls
                .Where(t => t.Namespace != null && t.Namespace.StartsWith(typeof(VueDependencyInjection).Namespace, StringComparison.Ordinal) && t.IsAssignableTo<TalmeVio.ViewModel.Interfaces.IUserControl>())
                .AsImplementedInterfaces();
            // The builder is passed on from here, so all registrations must be added before this
            // call.
            ServiceProvider.RegisterTypes(containerBuilder);
        }

        /// <summary>
        /// This event is raised by the code when something needs to be shown in the UI. For example, the tutorial needs to highlight a button control. The application UI should implement these methods
        /// </summary>
        public static event EventHandler<UiHookEventArgs> UiHookEvent;

        /// <summary>
        /// This method can be called by the code to execute a method on the UI - for example, to highlight a button control
        /// </summary>
        /// <param name="sender">The object calling the method</param>
        /// <param name="method">The method to execute</param>
        /// <param name="args">The arguments of the method</param>
        /// <returns>The return value (if any) of the method call</returns>
        internal static object OnUiHookEvent(object sender, string method, params object[] args)
        {
            // The delegate is copied to a local so that a handler unsubscribing between the null
            // check and the call cannot cause a null invocation.
            EventHandler<UiHookEventArgs> eventHandler = VueDependencyInjection.UiHookEvent;
            if (eventHandler != null)
            {
                var vueUIHookEventArgs = new UiHookEventArgs(method, args);
                eventHandler(sender, vueUIHookEventArgs);
                // All handlers receive the same args instance, so the value returned is the one
                // left after the last handler runs.
                return vueUIHookEventArgs.ReturnValue;
            }
            // With no subscriber, nothing is executed and the caller always gets null.
            return null;
        }
    }
}
