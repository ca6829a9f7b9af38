// The host side of the add-in, as Excel and Excel-DNA call it: construct ExcelHooks, connect it to an Excel application,
// ask for the ribbon, hand it the task-pane factory, finish start-up, click one ribbon button and evaluate one worksheet
// function (found, as Excel-DNA finds it, among the add-in's public static methods marked [ExcelFunction]).
// Start: xvfb-run -a mono ExcelHost.exe [ribbon-control-id] [function-name]
// Excel is the in-memory stand-in (stubs/Microsoft.Office.Interop.Excel); no licence file is made, so the add-in runs
// unlicensed. The program also plays the user: each modal box the add-in opens is read, printed and closed with its
// default button, so the run goes on as Excel would after the user pressed OK.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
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

            using (var user = new BoxReader(text => Console.WriteLine($"  message box: {text.Replace(Environment.NewLine, " | ").Replace("\n", " | ")}")))
            {
                var excel = new Excel.ApplicationClass();
                excel.Workbooks.Add();
                ExcelDnaUtil.Application = excel;

                ExcelHooks addin = null;
                Array custom = new object[0];
                Call("new ExcelHooks()", () => addin = new ExcelHooks());
                Call("OnConnection", () => addin.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, null, ref custom));
                Console.WriteLine($"  the add-in's workbook set: {(Functions.WorkbookSet == null ? "none" : "made")}");

                string ribbonXml = null;
                Call("GetCustomUI", () => ribbonXml = addin.GetCustomUI("Microsoft.Excel.Workbook"));
                Console.WriteLine($"  {ribbonXml?.Length ?? 0} characters of custom UI XML");

                var ribbon = new RibbonUI();
                Call("OnRibbonLoad", () => addin.OnRibbonLoad(ribbon));
                var panes = new CTPFactory();
                Call("CTPFactoryAvailable", () => addin.CTPFactoryAvailable(panes));
                Console.WriteLine($"  task panes: {panes.Panes.Count}");

                Call("OnStartupComplete", () => addin.OnStartupComplete(ref custom));
                Console.WriteLine($"  keys bound: {List(excel.Keys.Select(k => k.Key + "=" + k.Value))}");

                Call($"click {command}", () => addin.OnActionCallback(new RibbonControl(command)));
                Console.WriteLine($"  ribbon refreshes asked: {List(ribbon.Invalidated)}");

                Call($"={function}()", () => Console.WriteLine($"  answer: {Evaluate(function)}"));

                Call("OnBeginShutdown", () => addin.OnBeginShutdown(ref custom));
                Call("Dispose", () => addin.Dispose());
            }
            return 0;
        }

        /// <summary>Makes one host call and prints what comes back to the host: nothing, or the exception it throws.</summary>
        private static void Call(string name, Action call)
        {
            Console.WriteLine(name);
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  threw to the host: {ex.GetType().Name}: {ex.Message}");
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    Console.WriteLine($"    from {inner.GetType().Name}: {inner.Message}");
            }
        }

        private static string List(System.Collections.Generic.IEnumerable<string> items) => items.Any() ? string.Join(", ", items) : "none";

        /// <summary>Calls the add-in's worksheet function of that name with no arguments, as Excel would from a cell.</summary>
        private static object Evaluate(string name)
        {
            // The add-in marks its function classes [ExcelFunctionProvider]; only those are searched, since under Mono the
            // types that use WPF (not there) cannot be loaded.
            Type[] types;
            try
            {
                types = typeof(ExcelHooks).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var method = types.Where(t => t.IsDefined(typeof(ExcelFunctionProviderAttribute), false))
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttribute<ExcelFunctionAttribute>() is ExcelFunctionAttribute f && string.Equals(f.Name ?? m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (method == null)
                return "#NAME?";
            var result = method.Invoke(null, method.GetParameters().Select(p => p.ParameterType == typeof(object) ? ExcelMissing.Value : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
            return result is Array a ? string.Join(", ", a.Cast<object>()) : result;
        }
    }

    /// <summary>
    /// Plays the user at modal boxes: a timer on the UI thread (it ticks inside a modal box's own message loop) finds each
    /// shown form, hands its text to the reader and presses its default button (else closes it). A message box's text is
    /// read as UI automation reads it (Mono's MessageBoxForm.UIAMessage); any other form gives its caption.
    /// </summary>
    public sealed class BoxReader : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 100 };

        public BoxReader(Action<string> read)
        {
            _timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    read(form.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text);
                    if (form.AcceptButton != null)
                        form.AcceptButton.PerformClick();
                    else
                        form.Close();
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
