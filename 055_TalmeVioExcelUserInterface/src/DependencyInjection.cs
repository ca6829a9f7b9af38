/*
 * Registers this assembly's WinForms forms, user controls and hosted controls with Autofac, then
 * hands the same builder to ServiceProvider.RegisterTypes for its own registrations. A type is
 * picked when its namespace lies under TalmeVio.Excel.UserInterface but not under the .Wpf or .Vue
 * branches, and it implements IForm, IUserControl or IHostedControl. Each picked type is
 * registered under every interface it implements.
 */
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.HostedControls;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Core;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.Publication;
using TalmeVio.ViewModel;
using TalmeVio.Excel.Controller;
using TalmeVio.Controller;

namespace TalmeVio.Excel.UserInterface;

public static class DependencyInjection
{
    public static void Inject()
    {
        var thisAssembly = Assembly.GetExecutingAssembly();
        var builder = new ContainerBuilder();
        // A dot is appended to the namespace before each prefix test, so the root namespace itself
        // matches but a sibling such as TalmeVio.Excel.UserInterfaceX does not. A type
        // implementing two of these interfaces is registered by two of the calls.
        builder.RegisterAssemblyTypes(thisAssembly).Where(t => IsWinFormsType(t) && t.IsAssignableTo<IForm>()).AsImplementedInterfaces();
        builder.RegisterAssemblyTypes(thisAssembly).Where(t => IsWinFormsType(t) && t.IsAssignableTo<IUserControl>()).AsImplementedInterfaces();
        builder.RegisterAssemblyTypes(thisAssembly).Where(t => IsWinFormsType(t) && t.IsAssignableTo<IHostedControl>()).AsImplementedInterfaces();
        // Every WinForms registration has been added to the builder by this point.
        ServiceProvider.RegisterTypes(builder);
    }

    // The assembly holds the WPF (.Wpf) and WebView2 (.Vue) screens too, which register themselves.
    private static bool IsWinFormsType(System.Type t) =>
        t.Namespace != null && (t.Namespace + ".").StartsWith("TalmeVio.Excel.UserInterface.")
        && !(t.Namespace + ".").StartsWith("TalmeVio.Excel.UserInterface.Wpf.")
        && !(t.Namespace + ".").StartsWith("TalmeVio.Excel.UserInterface.Vue.");
}
