// The host side of the add-in, as Excel and Excel-DNA call it: construct ExcelHooks, connect it to an Excel application,
// ask for the ribbon, hand it the task-pane factory, finish start-up, click one ribbon button and evaluate one worksheet
// function (found, as Excel-DNA finds it, among the add-in's public static methods marked [ExcelFunction]).
// Start: mono ExcelHost.exe [ribbon-control-id] [function-name]
// Excel is the in-memory stand-in (stubs/Microsoft.Office.Interop.Excel); no licence file is made, so the add-in runs
// unlicensed and every command but about/register/videos answers with the licence status.
using System;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using ExcelDna.Integration.Extensibility;
using Microsoft.Office.Core;
using TalmeVio.Excel.Addin;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var command = args.FirstOrDefault() ?? "mnuInsertGrid";
            var function = args.Skip(1).FirstOrDefault() ?? "XL3ConnectionsValid";

            var excel = new Excel.ApplicationClass();
            excel.Workbooks.Add();
            ExcelDnaUtil.Application = excel;

            var addin = new ExcelHooks();
            Array custom = new object[0];
            addin.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);

            var ribbonXml = addin.GetCustomUI("Microsoft.Excel.Workbook");
            Console.WriteLine($"Ribbon: {ribbonXml?.Length ?? 0} characters of custom UI XML");

            var ribbon = new RibbonUI();
            addin.OnRibbonLoad(ribbon);
            var panes = new CTPFactory();
            addin.CTPFactoryAvailable(panes);
            Console.WriteLine($"Task panes: {panes.Panes.Count}");

            addin.OnStartupComplete(ref custom);
            Console.WriteLine($"Keys bound: {string.Join(", ", excel.Keys.Select(k => k.Key + "=" + k.Value))}");

            Console.WriteLine($"Licence valid: {addin.Core.WorkbookSet.LicenseCheck.IsValid}");
            Console.WriteLine($"Click: {command}");
            addin.OnActionCallback(new RibbonControl(command));
            Console.WriteLine($"Ribbon refreshes asked: {string.Join(", ", ribbon.Invalidated)}");

            Console.WriteLine($"={function}() -> {Evaluate(function)}");

            addin.OnBeginShutdown(ref custom);
            addin.Dispose();
            return 0;
        }

        /// <summary>Calls the add-in's worksheet function of that name with no arguments, as Excel would from a cell.</summary>
        private static object Evaluate(string name)
        {
            var method = typeof(ExcelHooks).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttribute<ExcelFunctionAttribute>() is ExcelFunctionAttribute f && string.Equals(f.Name ?? m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (method == null)
                return "#NAME?";
            var result = method.Invoke(null, method.GetParameters().Select(p => p.ParameterType == typeof(object) ? ExcelMissing.Value : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
            return result is Array a ? string.Join(", ", a.Cast<object>()) : result;
        }
    }
}
