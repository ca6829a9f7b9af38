using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using static TalmeVio.Data.AnalysisServices.QueryReader;

namespace TalmeVio.Data.XmlaDataAccessors
{
    public abstract class AdomdDataAccessor : XmlaDataAccessor
    {
        // We have to call these through reflection as the ADOMD is not compatible between versions.
        private static PropertyInfo _getResultsProp;
        /// <summary>
        /// Each handle is looked up once, from the runtime type of the first object that needs it,
        /// and is then reused for later objects; it stays null if the lookup finds nothing.
        /// </summary>
        private static PropertyInfo _getMessagesProp;
        private static PropertyInfo _getContainsInvalidSessionErrorProp;
        private static PropertyInfo _getContainsErrorsProp;
        private static PropertyInfo _getErrorCodeProp;

        public AdomdDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
        {
        }

        #region Get Member Children and Get Level Members overrides

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // Passing null props ends up as an empty property list in the overload below.
            return GetMemberChildrenImpl(Conn, UniqueName, start, count, null);
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
        {
            // A null list becomes empty, so GetMemberChildren always receives an array.
            props = props ?? new string[0];

            // The callback assigns this, so the method returns whatever the callback last
            // produced, or null if it never assigned.
            List<Dictionary<string, string>> rows = null;

            ExecuteCommandWithRetry(Conn, (c) =>
            {
                var conn = GetConnection(c);
                lock (conn)
                {
                    rows = conn.GetMemberChildren(UniqueName, start, count, props)
                        .Select(mem => XmlaMemberToMetadata(mem)).ToList();
                }

                FixMetadata(Conn, Schemas.Members, rows);
            });

            return rows;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            List<Dictionary<string, string>> rows = null;

            ExecuteCommandWithRetry(Conn, (c) =>
            {
                var conn = GetConnection(c);
                lock (conn)
                {
                    // Unlike the children fetch, no member properties are requested here.
                    rows = conn.GetLevelMembers(UniqueName, start, count)
                        .Select(mem => XmlaMemberToMetadata(mem)).ToList();
                }

                FixMetadata(Conn, Schemas.Members, rows);
            });

            return rows;
        }

        private Dictionary<string, string> XmlaMemberToMetadata(Dictionary<string, string> mem)
        {
            return CreateMetadataDictionary(mem);
        }

        #endregion

        #region Exceptions

        protected override bool IsSessionExpiredExceptionImpl(Connection conn, Exception connEx, SessionConnection sessionConnection)
        {
            // The base check runs first; the ADOMD error code is consulted only when the base does
            // not recognise the exception.
            if (base.IsSessionExpiredExceptionImpl(conn, connEx, sessionConnection)) 
            {
                return true;
            }

            // This is the code TryGetXmlaErrorCodeFromException returns when the results report an
            // invalid session, so that case counts as an expired session.
            if (TryGetExceptionErrorCodeImpl(conn, connEx, out var errorCode) && errorCode == -1056178166)
            {
                return true;
            }
            
            return false;
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // Base codes take precedence; reflection over the exception runs only when the base
            // finds none.
            if (base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode))
                return true;

            if (TryGetXmlaErrorCodeFromException(ex, out errorCode))
                return true;

            return false;
        }

        /// <summary>
        /// Uses the object's runtime type and does nothing once the handle is cached.
        /// </summary>
        private static void GetProperty(object obj, string name, ref PropertyInfo getProp)
        {
            if (getProp == null)
            {
                GetProperty(obj.GetType(), name, ref getProp);
            }
        }

        private static void GetProperty(Type type, string name, ref PropertyInfo getProp)
        {
            if (getProp == null)
            {
                // Non-public properties are included; if nothing is found the handle stays null,
                // and the later GetValue call throws inside the caller's catch.
                getProp = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty);
            }
        }

        private bool TryGetXmlaErrorCodeFromException(Exception ex, out int errorCode)
        {
            var type = ex.GetType();
            // The type is matched by its full name, so an XmlaException from any loaded ADOMD
            // assembly qualifies.
            if (type.FullName == "Microsoft.AnalysisServices.AdomdClient.XmlaException")
            {
                try
                {
                    GetProperty(type, "Results", ref _getResultsProp);
                    var results = _getResultsProp.GetValue(ex);
                    GetProperty(results, "ContainsInvalidSessionError", ref _getContainsInvalidSessionErrorProp);

                    var containsInvalidSessionError = _getContainsInvalidSessionErrorProp.GetValue(results);
                    // An invalid-session flag wins over any individual error message.
                    if (containsInvalidSessionError is bool bContainsInvalidSessionError && bContainsInvalidSessionError)
                    {
                        errorCode = -1056178166;
                        return true;
                    }

                    GetProperty(results, "ContainsErrors", ref _getContainsErrorsProp);
                    var containsErrors = _getContainsErrorsProp.GetValue(results);
                    if (containsErrors is bool bContainsErrors && bContainsErrors)
                    {
                        if (results is IEnumerable enumerable)
                        {
                            // Messages are scanned result by result, and the first XmlaError with
                            // a non-zero int code is returned; codes 0 then -5 give -5.
                            foreach (var result in enumerable)
                            {
                                GetProperty(result, "Messages", ref _getMessagesProp);
                                if (_getMessagesProp.GetValue(result) is IEnumerable messages)
                                {
                                    foreach (var msg in messages)
                                    {
                                        var msgType = msg.GetType();
                                        if (msgType.FullName == "Microsoft.AnalysisServices.AdomdClient.XmlaError")
                                        {
                                            GetProperty(msgType, "ErrorCode", ref _getErrorCodeProp);
                                            var iErrorCode = _getErrorCodeProp.GetValue(msg);

                                            // A zero code counts as no code, and the scan
                                            // continues.
                                            if (iErrorCode is int errCode && errCode != 0)
                                            {
                                                errorCode = errCode;
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Reached when the type does not match, when no usable code is found, or when any
            // reflection step throws into the empty catch.
            errorCode = 0;
            return false;
        }

        protected bool TryGetErrorCodeForSsas(Connection conn, Exception ex, out int errorCode)
        {
            try
            {
                // The mapping applies only when the server mode is known to be Tabular; errors
                // while checking are logged and reported as no code.
                if (GetServerModeIfKnown(conn) == ServerMode.Tabular)
                {
                    return TryGetErrorCodeForTabularSsas(ex, out errorCode);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error checking TryGetErrorCodeForSsas");
            }

            errorCode = 0;
            return false;
        }

        protected bool TryGetErrorCodeForTabularSsas(Exception ex, out int errorCode)
        {
            // Only a DataException with this error code and element name CellData is rewritten to
            // the code below.
            if (ex is DataException dataEx
                && dataEx.ErrorCode == -1056964586
                && dataEx.XmlaEmlementName == "CellData")
            {
                errorCode = -1056309094;
                return true;
            }

            errorCode = 0;
            return false;
        }

        #endregion

        #region QueryReader Unique Name Fix

        // After SQLBU-1276, we need to fix usage of hierarchy caption as uniquename in result sets
        // - But GetSchema(Hierarchies) requires client session, and the QueryReader is detached from the connection
        // -- So we fix it in the callers first, and cache it for streaming
        internal class QueryReaderUniqueNameFixer
        {
            /// <summary>
            /// Hierarchy rows keyed by session key; each session is filled once per fixer instance,
            /// and this code never removes entries.
            /// </summary>
            readonly Dictionary<string, List<Dictionary<string, string>>> _hierCache;

            internal QueryReaderUniqueNameFixer()
            {
                _hierCache = new Dictionary<string, List<Dictionary<string, string>>>();
            }

            /// <summary>
            /// Must run for a session before CreateQueryReader is called for it, because that
            /// method indexes the cache directly.
            /// </summary>
            internal void BeforeExecute(AdomdDataAccessor da, Connection conn)
            {
                // Call this before ExecuteQueryReader()
                var sessionKey = da.GetConnectionSessionKey(conn);

                // Only the first call for a session fetches hierarchies; later calls reuse the
                // cached list.
                if (!_hierCache.ContainsKey(sessionKey))
                    _hierCache[sessionKey] = da.GetHierarchies(conn);

            }

            internal QueryReader CreateQueryReader(AdomdDataAccessor da, Connection conn, XmlReader reader)
            {
                var qr = new HierarchyCaptionConvertingQueryReader(da.CurrentCulture, reader, conn, da.Aliases);

                var sessionKey = da.GetConnectionSessionKey(conn);
                // Throws KeyNotFoundException if BeforeExecute was not called for this session.
                qr.Hierarchies = _hierCache[sessionKey];
                return qr;
            }

            class HierarchyCaptionConvertingQueryReader : QueryReader
            {
                /// <summary>
                /// Set by CreateQueryReader from the session cache before any axis info is read.
                /// </summary>
                public List<Dictionary<string, string>> Hierarchies { get; set; }

                public HierarchyCaptionConvertingQueryReader(System.Globalization.CultureInfo currentCulture, XmlReader reader, Connection conn, TalmeVio.Data.Alias.IConnectionAliasCollection aliases) 
                    : base(currentCulture, reader, conn, aliases)
                {
                }

                /// <summary>
                /// A caption such as "Category" matching a row's HIERARCHY_NAME or
                /// HIERARCHY_CAPTION is replaced by that row's HIERARCHY_UNIQUE_NAME; the first
                /// match in list order wins, and with no match the name passes through unchanged.
                /// </summary>
                protected override void OnAxesInfo(int axis, string un, List<string> props)
                {
                    // Unfortunately, we don't get the name of the hierarchy like the navigator does - just whatever the caption/un is.
                    var hierInfo = Hierarchies.FirstOrDefault(h => h["HIERARCHY_NAME"] == un || h["HIERARCHY_CAPTION"] == un);

                    if (hierInfo != null)
                        un = hierInfo["HIERARCHY_UNIQUE_NAME"];

                    base.OnAxesInfo(axis, un, props);
                }
            }
        }

        #endregion
    }
}
