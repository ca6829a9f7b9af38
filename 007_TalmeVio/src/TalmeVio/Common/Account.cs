/*
 * Implements a LicenseProvider that computes a License through MapDispatcher, either directly or
 * on a BackgroundWorker, and always calls InterceptorPrototypeAnnotation.SetSerializer once the
 * synchronous path or the worker has finished. Each MapDispatcher call and each SetSerializer call
 * made here runs while holding the m_Composer lock, so these calls never overlap. Static flags
 * guard against re-entry: list marks a GetLicense call in progress and _Context makes the static
 * entry point run once. Helper methods build directory and file-name strings for the licensed
 * assembly, and SelectDispatcher seeds a xorshift generator that ConnectDispatcher then draws
 * from.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.IO;
using TalmeVio.Excel.Licensing.Annotations;
namespace TalmeVio.Common
{
    [DesignTimeVisible(false)]
    internal partial class Account : System.ComponentModel.LicenseProvider
    {
        private const int factory = 1718264361;
        /// <summary>
        /// Equals 1 / 2^31.
        /// </summary>
        private const double _Object = 4.656612873077393E-10;
        /// <summary>
        /// Equals 1 / 2^32.
        /// </summary>
        private const double _Predicate = 2.3283064365386963E-10;
        /// <summary>
        /// This and the next two constants are the fixed seed words that SelectDispatcher loads
        /// into the generator state.
        /// </summary>
        private const uint m_Server = 842502087U;
        private const uint _Mapper = 3579807591U;
        private const uint _Task = 273326509U;
        private const uint _Advisor = 1073741824U;
        private const uint expression = 2147483648U;
        private const uint _Resolver = 1U;
        private const uint proxy = 2U;
        private const uint _Global = 1U;
        private const uint m_Tests = 2U;
        private const uint database = 3U;
        private const uint m_Map = 4U;
        /// <summary>
        /// Lock object taken by ComputeDispatcher, SortDispatcher and mkLdf8923rwE89zRgl4s around
        /// their calls.
        /// </summary>
        internal static object m_Composer;
        internal static object _Writer;
        private static SortedList m_Decorator;
        private static SortedList m_Order;
        /// <summary>
        /// Re-entry flag for GetLicense; while it is true, GetLicense returns a StatusGetter at
        /// once without calling MapDispatcher.
        /// </summary>
        private static bool list;
        /// <summary>
        /// One-shot flag for mkLdf8923rwE89zRgl4s. It is tested and set before the lock is taken.
        /// </summary>
        private static bool _Context;
        internal static byte[] _Status;
        private uint attr;
        private uint _Template;
        private uint queue;
        private uint @event;
        private uint m_Param;
        internal static byte[] merchant;
        internal static byte[] _System;
        internal static string broadcaster;
        internal static string m_Listener;
        private static System.Timers.Timer _Parser;
        private static DateTime m_Authentication;
        private static byte[] _State;
        private static bool _Helper;
        private static string m_Client;
        private static string _Collection;
        private static string _Test;
        private static string _Container;
        private static bool error;
        private static bool mapping;
        private static object m_Field;
        private static bool _Setter;
        internal static bool _Configuration;
        internal static int bridge;
        internal static Account.RefDispatcher callback;
        private static string _Repository;
        internal static string strategy;
        internal static string m_Tag;
        private static string _Product;
        private static bool _Role;
        private static string _Process;
        private static bool m_Filter;
        private static string request;
        private static bool _Observer;
        private static string policy;
        private static bool creator;
        private static Hashtable _Exporter;
        /// <summary>
        /// Win32 EnableWindow, which enables or disables input to a window handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool CustomizeDispatcher(IntPtr hWnd, bool enable);
        /// <summary>
        /// Win32 GetModuleFileName, which writes a module's path into the supplied buffer of the
        /// given size.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint RunDispatcher([In] IntPtr module, [Out] StringBuilder fileName, [In] [MarshalAs(UnmanagedType.U4)] int size);
        /// <summary>
        /// Win32 TerminateProcess and, below it, GetCurrentProcess, which returns a pseudo-handle
        /// for the running process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CalcDispatcher(IntPtr process, int exitCode);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr ViewDispatcher();
        /// <summary>
        /// Raw Win32 file calls that take handles as uint; DestroyDispatcher is a second CreateFile
        /// binding that returns an IntPtr instead.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
        private static extern uint VisitDispatcher(uint file, IntPtr fileSizeHigh);
        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern uint AddDispatcher(uint file, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);
        [DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern uint VerifyDispatcher(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern IntPtr DestroyDispatcher(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);
        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool IncludeDispatcher(uint file, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool ResetDispatcher(uint handle);

        /// <summary>
        /// Gives every static field an explicit starting value: empty collections and strings,
        /// false flags, bridge at -1 and zero-filled key and vector buffers.
        /// </summary>
        [MethodImpl((MethodImplOptions.NoInlining))]
        static Account()
        {
            m_Composer = new object();
            _Writer = new object();
            m_Decorator = new SortedList();
            m_Order = new SortedList();
            list = false;
            _Context = false;
            _Status = new byte[0];
            // Key material: supply the product's 32-byte key here.
            merchant = new byte[32];
            // Key material: supply the product's 16-byte vector here.
            _System = new byte[16];
            broadcaster = "";
            m_Listener = "";
            _State = new byte[0];
            _Helper = false;
            m_Client = string.Empty;
            _Collection = string.Empty;
            _Test = string.Empty;
            _Container = string.Empty;
            error = false;
            mapping = false;
            m_Field = new object();
            _Setter = false;
            _Configuration = false;
            bridge = -1;
            callback = null;
            _Repository = null;
            strategy = "";
            m_Tag = "";
            _Product = "";
            _Role = false;
            _Process = "";
            m_Filter = false;
            request = "";
            _Observer = false;
            policy = "";
            creator = false;
            _Exporter = new Hashtable();
            _Proccesor = "";
            _Indexer = false;
            interpreter = "";
            _Value = false;
            identifier = "";
            _Wrapper = false;
            m_Config = new Hashtable();
            _Descriptor = "";
            page = false;
            _Dic = "";
            _Facade = false;
        }
        /// <summary>
        /// Returns the same number as the factory constant, which GetLicense compares it against.
        /// </summary>
        private static int ValidateDispatcher()
        {
            return 1718264361;
        }
        /// <summary>
        /// DoWork handler. It unpacks the four-element array in the order GetLicense builds it
        /// (context, type, instance, allowExceptions) and stores the License in o.Result.
        /// </summary>
        private void ComputeDispatcher(object e, DoWorkEventArgs o)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(m_Composer, ref lockTaken);
                LicenseContext context = ((object[])o.Argument)[0] as LicenseContext;
                Type type = ((object[])o.Argument)[1] as Type;
                object context2 = ((object[])o.Argument)[2];
                // An unboxing cast, so a missing or non-bool fourth element throws here.
                bool allowExceptions = (bool)((object[])o.Argument)[3];
                o.Result = this.MapDispatcher(context, type, context2, allowExceptions, false, false, false, "", "", null, false, false, false);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(m_Composer);
                }
            }
        }
        /// <summary>
        /// RunWorkerCompleted handler that runs SetSerializer under the same lock as the worker.
        /// </summary>
        private void SortDispatcher(object e, RunWorkerCompletedEventArgs o)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(m_Composer, ref lockTaken);
                InterceptorPrototypeAnnotation.SetSerializer();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(m_Composer);
                }
            }
        }
        /// <summary>
        /// Sets regModel first, even when the call then returns early because of the re-entry flag.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            InterceptorPrototypeAnnotation.regModel = true;
            if (list)
            {
                return new StatusGetter(this, "");
            }
            list = true;
            bool allowBackgroundInit = true;
            // At design time allowBackgroundInit is false, so the license is always computed on
            // the calling thread.
            if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
            {
                allowBackgroundInit = false;
            }
            BackgroundWorker backgroundWorker;
            // The background path starts the worker and returns a StatusGetter right away. The
            // real License is left in the worker's result, and list stays true on this path.
            if (ValidateDispatcher() != 1718264361 && allowBackgroundInit)
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += new DoWorkEventHandler(ComputeDispatcher);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SortDispatcher);
                var arg = new object[]
                {
                    context,
                    type,
                    instance,
                    allowExceptions
                };
                backgroundWorker.RunWorkerAsync(arg);
                return new StatusGetter(this, "");
            }
            // Synchronous path: after MapDispatcher returns, the re-entry flag is cleared and
            // SetSerializer runs. If MapDispatcher throws, list stays true.
            License result = this.MapDispatcher(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
            list = false;
            InterceptorPrototypeAnnotation.SetSerializer();
            return result;
        }
        /// <summary>
        /// Runs MapDispatcher once per process with no license context, for the
        /// InterceptorPrototypeAnnotation type. Later calls return immediately because _Context is
        /// already set.
        /// </summary>
        internal static void mkLdf8923rwE89zRgl4s()
        {
            if (!_Context)
            {
                _Context = true;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(m_Composer, ref lockTaken);
                    Account provider = new Account();
                    provider.MapDispatcher(null, typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation), true, true, false, false, false, "", "", null, false, false, false);
                    InterceptorPrototypeAnnotation.SetSerializer();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(m_Composer);
                    }
                }
            }
        }
        /// <summary>
        /// Formats a path string from the directory found by SearchDispatcher plus the assembly
        /// name, a FlushMessage suffix and text. ReflectDispatcher uses the same format with the
        /// temp directory instead.
        /// </summary>
        internal static string SetDispatcher(string text)
        {
            string text2 = Account.SearchDispatcher(LicenseManager.CurrentContext);
            return string.Format(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2732), text2, typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Assembly.GetName().Name + TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(386) + text);
        }
        /// <summary>
        /// Same as SetDispatcher but with a different format string.
        /// </summary>
        internal static string CallDispatcher(string text)
        {
            string text2 = Account.SearchDispatcher(LicenseManager.CurrentContext);
            return string.Format(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2758), text2, typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Assembly.GetName().Name + TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(386) + text);
        }
        internal static string ReflectDispatcher(string text)
        {
            return string.Format(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2732), Path.GetTempPath(), typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Assembly.GetName().Name + TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(386) + text);
        }
        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it encodes text with
        /// Encoding.Default, transforms the bytes with RemoveMessage and renders them as hex.
        /// </summary>
        internal static string ConcatDispatcher(string text)
        {
            if (text == null || text.Length == 0)
            {
                return string.Empty;
            }
            byte[] bytes = Encoding.Default.GetBytes(text);
            byte[] value = TalmeVio.Excel.Licensing.States.SchemaParamsStatus.RemoveMessage(bytes);
            // BitConverter.ToString gives pairs such as "1A-2B" for {0x1A, 0x2B}; the Replace then
            // deletes every occurrence of the FlushMessage(2786) string.
            return BitConverter.ToString(value).Replace(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2786), "");
        }
        /// <summary>
        /// Finds the directory of the licensed assembly. It first asks the context's
        /// ITypeResolutionService, which is available in designers, and otherwise falls back to the
        /// assembly's CodeBase.
        /// </summary>
        internal static string SearchDispatcher(LicenseContext context)
        {
            string text = null;
            if (context != null)
            {
                ITypeResolutionService typeResolutionService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (typeResolutionService != null)
                {
                    text = Path.GetDirectoryName(typeResolutionService.GetPathOfAssembly(typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Assembly.GetName()));
                }
            }
            if (text != null)
            {
                return text;
            }
            text = typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Assembly.CodeBase;
            // If CodeBase starts with the FlushMessage(2792) prefix, that prefix is removed.
            // Otherwise the module's FullyQualifiedName is used as the path.
            if (text.StartsWith(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2792)))
            {
                text = text.Replace(TalmeVio.Excel.Licensing.States.SchemaParamsStatus.FlushMessage(2792), "");
            }
            else
            {
                text = typeof(TalmeVio.Excel.Licensing.Annotations.InterceptorPrototypeAnnotation).Module.FullyQualifiedName;
            }
            return Path.GetDirectoryName(text);
        }


        /// <summary>
        /// Seeds the generator: the first state word is the caller's value cast to uint, for
        /// example -1 becomes 4294967295. The other three words always get the fixed constants.
        /// </summary>
        internal void SelectDispatcher(int e)
        {
            attr = (uint)e;
            _Template = 842502087U;
            queue = 3579807591U;
            @event = 273326509U;
        }
        /// <summary>
        /// Xorshift128 step: t = x ^ (x &lt;&lt; 11), the words shift down by one, and w becomes w
        /// ^ (w &gt;&gt; 19) ^ t ^ (t &gt;&gt; 8). With attr = 1, t = 1 ^ 2048 = 2049.
        /// </summary>
        internal int ConnectDispatcher()
        {
            uint m_Parser = this.attr ^ this.attr << 11;
            this.attr = this._Template;
            this._Template = this.queue;
            this.queue = this.@event;
            this.@event = (this.@event ^ this.@event >> 19 ^ (m_Parser ^ m_Parser >> 8));
            // Masking to 31 bits keeps the result non-negative. The value 2147483647 is rejected
            // and a new step is drawn, so results lie in 0..2147483646.
            uint num = this.@event & 2147483647U;
            if (num == 2147483647U)
            {
                return this.ConnectDispatcher();
            }
            return (int)(num);
        }
    }
}
