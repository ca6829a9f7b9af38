/*
 * Provides holders that own unmanaged memory, and a marshal context that disposes every
 * IDisposable entry in its clean-up list. It also provides a data accessor that owns a native
 * connection map and a Win32 mutex, parses connection strings and doubles, and resolves hierarchy
 * unique names for result axes. DataAccessor's constructor allocates the map and the mutex, and
 * Dispose releases both through ReleaseThings. OdboDataAccessor resolves names from a report set
 * by BeforeExecuteReport and from metadata set by BeforeExecuteQueryReader and cleared by
 * AfterExecuteQueryReader. Unless the report supplies the name, resolving outside that window
 * throws. SapHanaDataAccessor replaces invariant double parsing with its own style and culture.
 */
namespace msclr.interop
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    internal class context_node_base
    { 
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }

    internal class UnmanagedPointerHolder : context_node_base, IDisposable
    { 
        private unsafe sbyte* _ptr;

        private unsafe void FreePointer()
        { 
            NativeMethods.DeleteNativeArray((void*)_ptr);
        }

        /// <summary>
        /// Frees the native buffer whatever the value of disposing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { 
            this.FreePointer();
        }

        public void Dispose()
        { 
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnmanagedStringHolder : context_node_base, IDisposable
    { 
        private nint _ip;

        /// <summary>
        /// Copies the string into the unmanaged heap as UTF-16 and writes its address through the
        /// caller's pointer, so that pointer is valid only until this holder is disposed.
        /// </summary>
        public unsafe UnmanagedStringHolder(char** _to_object, string _from_object)
        { 
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)this._ip;
        }

        private void FreeString()
        { 
            // A null source string gives a zero handle from StringToHGlobalUni, and this check
            // skips freeing it.
            if (this._ip != IntPtr.Zero)
            { Marshal.FreeHGlobal(this._ip); }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { 
            this.FreeString();
        }

        public void Dispose()
        { 
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal partial class marshal_context : IDisposable
    {
        public class ReservedScopeA
        { 
            public ReservedScopeA()
            { }
        }

        public class ReservedScopeB
        { 
            public ReservedScopeB()
            { }
        }

        public class ReservedScopeC
        { 
            public ReservedScopeC()
            { }
        }

        /// <summary>
        /// Objects registered here are disposed together by CleanUp, and entries that are not
        /// IDisposable are skipped.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        { }

        private void CleanUp()
        { 
            foreach (object item in this._clean_up_list)
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null) { disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// CleanUp runs only for explicit disposal, so the list entries are disposed through
        /// Dispose() and not from a finalizer path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { 
            if (disposing)
            { this.CleanUp(); }
        }

        public void Dispose()
        { 
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace BrateVia
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using msclr.interop;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.Alias;
    using TalmeVio.Data.ReportDefinition;

    public partial class DataAccessor : IDisposable
    {
        private const string MEMBER_UNIQUE_NAME_ENDING = ".[MEMBER_UNIQUE_NAME]";
        private unsafe std.ConnectionMap* _connections;
        private WindowsIdentity _ident;
        /// <summary>
        /// The caller's dictionary is stored by reference, keyed by connection key, so sessions
        /// added here are visible to whoever passed it in.
        /// </summary>
        private Dictionary<string, SessionConnection> m_Sessions;
        private Func<Dictionary<string, string>> m_CreateMetadataDictionary;
        private IConnectionAliasCollection m_Aliases;
        private Action<Connection> m_ReRegisterMdxObjects;
        private string _currentCommandKey;
        /// <summary>
        /// These four text forms for positive infinity, negative infinity, NaN and errors are fixed
        /// by the constructor.
        /// </summary>
        private string _PosInf_String;
        private string _NegInf_String;
        private string _NaN_String;
        private string _Err_String;
        /// <summary>
        /// Handle of an unnamed, initially unowned mutex, taken with EnterLock and released with
        /// LeaveLock.
        /// </summary>
        private unsafe void* _connectionmutex;

        /// <summary>
        /// Empties the map, destroys the tree it holds and frees the allocation with the same size
        /// the constructor used. Nulling each field makes a second call do nothing.
        /// </summary>
        private unsafe void ReleaseThings()
        {
            if (this._connections != null)
            { NativeMethods.ClearConnections(this._connections);
                std.ConnectionMap* connections = this._connections;
                if (connections != null)
                { NativeMethods.DestroyConnectionTree((std.ConnectionTree*)connections);
                    NativeMethods.delete((void*)connections, 16ul);
                }
                this._connections = null;
            }
            if (this._connectionmutex != null)
            { NativeMethods.CloseHandle(this._connectionmutex);
                this._connectionmutex = null;
            }
        }

        /// <summary>
        /// Splits on semicolons outside double quotes and keys each part on its first '=', trimming
        /// both sides. For example, `Data Source=srv;Ext="a=1;b=2";x` yields "Data Source" → "srv"
        /// and "Ext" → the quoted text with its quotes kept, while "x" is dropped for having no
        /// '='. An empty string gives an empty dictionary. Keys repeated, even with different case,
        /// make Add throw.
        /// </summary>
        private SerialisableDictionary<string, string> ParseCustomConnstr(string connstr)
        { 
            SerialisableDictionary<string, string> properties = new SerialisableDictionary<string, string>((IEqualityComparer<string>)StringComparer.InvariantCultureIgnoreCase, "properties");
            bool inQuotes = false;
            int start = 0;
            string part;
            int separator;
            for (int i = 0; i < connstr.Length; i++)
            {
                char c = connstr[i];
                if (c == '"')
                { inQuotes = !inQuotes; }
                else if (c == ';' && !inQuotes)
                { part = connstr.Substring(start, i - start);
                    separator = part.IndexOf('=');
                    if (separator >= 0)
                    { ((Dictionary<string, string>)properties).Add(part.Substring(0, separator).Trim(), part.Substring(separator + 1).Trim()); }
                    start = i + 1;
                }
            }
            // The text after the last unquoted semicolon has no terminator, so it is handled here
            // after the loop.
            part = connstr.Substring(start);
            separator = part.IndexOf('=');
            if (separator >= 0)
            { ((Dictionary<string, string>)properties).Add(part.Substring(0, separator).Trim(), part.Substring(separator + 1).Trim()); }
            return properties;
        }

        /// <summary>
        /// After creating the connection, an existing session for this key gets its MDX objects
        /// registered again on the connection. Without one, the connection is cloned into a new
        /// session named by a fresh GUID and stored.
        /// </summary>
        private unsafe ConnectionInfo* CreateConnectionWithSession(OdboConnection Conn, std.NativeString* key)
        { 
            ConnectionInfo* info = this.CreateConnection(Conn, key);
            SessionConnection session;
            if (this.m_Sessions.TryGetValue(Conn.Key, out session))
            { this.m_ReRegisterMdxObjects(Conn.Conn); }
            else
            { session = SessionConnection.CreateClone(Guid.NewGuid().ToString(), Conn.Conn);
                this.m_Sessions.Add(Conn.Key, session);
            }
            return info;
        }

        private unsafe int ConvertGuid(Guid guid, _GUID* outguid)
        { 
            // The native parse happens inside the using block, so the marshalled wide string is
            // still held by the context when UuidFromStringW reads it. A nonzero status is thrown
            // as the matching HRESULT exception.
            using (marshal_context context = new marshal_context())
            { char* guidString = context.MarshalAsWideString(guid.ToString());
                int status = NativeMethods.UuidFromStringW((ushort*)guidString, outguid);
                if (status != 0)
                { throw Marshal.GetExceptionForHR(status); }
            }
            return 0;
        }

        /// <summary>
        /// The wait has no timeout (uint.MaxValue), and its result must be passed to LeaveLock so
        /// it can decide whether to release.
        /// </summary>
        private unsafe uint EnterLock(void* mutex)
        { 
            return NativeMethods.WaitForSingleObject(mutex, uint.MaxValue);
        }

        private unsafe void LeaveLock(void* mutex, uint dwWaitResult)
        {
            // Only a wait result of zero (the mutex was acquired) or 0x80 (acquired after being
            // abandoned) is followed by a release, so a
            // failed or timed-out wait never releases a mutex this thread does not own.
            if (dwWaitResult == 0u || dwWaitResult == 0x80u)
            { NativeMethods.ReleaseMutex(mutex); }
        }

        /// <summary>
        /// The base returns the axis name unchanged.
        /// </summary>
        protected virtual string GetHierarchyUniqueNameFromAxesInfoName(int axis, int dimension, string name, string guessedHierName)
        {
            return name;
        }

        /// <summary>
        /// Float style with the invariant culture accepts "1.5e3" as 1500 but rejects "1,5" and
        /// thousands separators.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual bool DoubleTryParse(string s, ref double d)
        { 
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        public unsafe DataAccessor(WindowsIdentity ident, Dictionary<string, SessionConnection> sessions, Func<Dictionary<string, string>> createMetadataDictionary, IConnectionAliasCollection aliases, Action<Connection> reRegisterMdxObjects)
        { 
            this._ident = ident;
            this.m_Sessions = sessions;
            this.m_CreateMetadataDictionary = createMetadataDictionary;
            this.m_Aliases = aliases;
            this.m_ReRegisterMdxObjects = reRegisterMdxObjects;
            // Allocates raw storage and constructs the map in place. If construction throws, the
            // finally block frees the buffer. A failed allocation leaves the map null, which
            // ReleaseThings and CloseConnections both tolerate.
            std.ConnectionMap* buffer = (std.ConnectionMap*)NativeMethods.@new(16ul);
            bool constructed = false;
            std.ConnectionMap* connections;
            try
            {
                connections = buffer != null ? NativeMethods.ConstructConnectionMap(buffer) : null;
                constructed = true;
            }
            finally
            { if (!constructed)
                { NativeMethods.delete((void*)buffer, 16ul); }
            }
            this._connections = connections;
            this._PosInf_String = "INF";
            this._NegInf_String = "-INF";
            this._NaN_String = "NaN";
            this._Err_String = "#ERR!";
            // The mutex is created unnamed and not owned by the creating thread.
            this._connectionmutex = NativeMethods.CreateMutexW(null, 0, null);
        }

        /// <summary>
        /// Empties the map but leaves it allocated, unlike ReleaseThings.
        /// </summary>
        public unsafe void CloseConnections([MarshalAs(UnmanagedType.U1)] bool keepSessions)
        { 
            if (this._connections != null)
            { NativeMethods.ClearConnections(this._connections); }
        }

        public unsafe void GetConnection(OdboConnection Conn)
        {
            GetConnectionInfo(Conn);
        }

        /// <summary>
        /// Releases the native map and mutex whatever the value of disposing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { 
            this.ReleaseThings();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class OdboDataAccessor : DataAccessor
    {
        private List<Dictionary<string, string>> _hierarchyMetadata;
        private Report _report;

        /// <summary>
        /// Tries a fixed order of sources. First it takes the report axis's dimension selection at
        /// this index. Then it takes an exact HIERARCHY_NAME match. Then it looks in the bracketed
        /// dimension for the guessed hierarchy, then for any hierarchy in that dimension, and
        /// otherwise returns the name itself. For example, with name "Product" and guess
        /// "[Product].[Category]", "[Product].[Category]" wins at the third step when it is listed
        /// under dimension "[Product]". A metadata row missing one of the looked-up keys makes the
        /// indexer throw.
        /// </summary>
        protected override string GetHierarchyUniqueNameFromAxesInfoName(int axis, int dimension, string name, string guessedHierName)
        { 
            if (this._report != null)
            { Axes axisEnum = Axis.GetAxisEnum(axis);
                Axis reportAxis = this._report.Axes[axisEnum];
                if (reportAxis.UsingDimensionSelections && dimension < reportAxis.Dimensions.Count)
                { return reportAxis.Dimensions[dimension].UniqueName;
                }
            }
            if (this._hierarchyMetadata == null)
            { throw new Exception("Exception in OdboDataAccessor - _hierarchyMetadata not set.");
            }
            if (string.IsNullOrEmpty(name))
            { return name;
            }
            foreach (Dictionary<string, string> hierarchy in this._hierarchyMetadata)
            {
                if (hierarchy["HIERARCHY_NAME"] == name)
                { return hierarchy["HIERARCHY_UNIQUE_NAME"]; }
            }
            string dimensionName;
            // A leading bracket is taken to mean the name is already in unique-name form, so it is
            // not wrapped again.
            if (name[0] == '[')
            { dimensionName = name; }
            else
            { dimensionName = string.Concat(string.Concat("[", name), "]");
            }
            foreach (Dictionary<string, string> hierarchy in this._hierarchyMetadata)
            {
                if (hierarchy["HIERARCHY_UNIQUE_NAME"] == guessedHierName && hierarchy["DIMENSION_UNIQUE_NAME"] == dimensionName)
                { return hierarchy["HIERARCHY_UNIQUE_NAME"]; }
            }
            foreach (Dictionary<string, string> hierarchy in this._hierarchyMetadata)
            {
                if (hierarchy["DIMENSION_UNIQUE_NAME"] == dimensionName)
                { return hierarchy["HIERARCHY_UNIQUE_NAME"]; }
            }
            return name;
        }

        public OdboDataAccessor(WindowsIdentity ident, Dictionary<string, SessionConnection> sessions, Func<Dictionary<string, string>> createMetadataDictionary, IConnectionAliasCollection aliases, Action<Connection> reRegisterMdxObjects)
            : base(ident, sessions, createMetadataDictionary, aliases, reRegisterMdxObjects)
        {
        }

        /// <summary>
        /// The report stays set after AfterExecuteReport, which leaves it in place.
        /// </summary>
        public void BeforeExecuteReport(Report rep)
        {
            this._report = rep;
        }

        public void AfterExecuteReport()
        { 
        }

        /// <summary>
        /// The metadata list must be set before name resolution runs on axes the report does not
        /// cover.
        /// </summary>
        public void BeforeExecuteQueryReader(List<Dictionary<string, string>> hierarchyMetadata)
        { 
            this._hierarchyMetadata = hierarchyMetadata;
        }

        public void AfterExecuteQueryReader()
        { 
            this._hierarchyMetadata = null;
        }
    }

    public partial class SapHanaDataAccessor : OdboDataAccessor
    {
        private NumberStyles _dblNumStyles;
        private CultureInfo _currentCulture;

        /// <summary>
        /// Parses with this instance's number style and culture in place of the base's invariant
        /// Float rules, so decimal and group separators follow that culture.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool DoubleTryParse(string s, ref double d)
        { return double.TryParse(s, this._dblNumStyles, this._currentCulture, out d);
        }
    }
}
