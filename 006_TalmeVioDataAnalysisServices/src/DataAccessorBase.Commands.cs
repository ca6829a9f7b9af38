using System;
using System.Xml;
using TalmeVio.Data.Access;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.AnalysisServices.Mdx;
using System.ComponentModel;
using System.Data.OleDb;
using System.Text; 
using TalmeVio.Data.ReportDefinition;
using System.Reflection;
using System.Xml.Serialization;
using TalmeVio.Data;
using System.Security.Principal;
using TalmeVio.Resources;
using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// Encapsulates fundamental operations for interaction with OLAP data sources.  
    /// This is a partial class - it has been split over multiple source code files for clarity.
    /// </summary>
    /// <seealso cref="DataAccessor"/>
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
    {
        #region "Static methods"
    
        /// <summary>
        /// Determines if the OleDb data type is numeric
        /// </summary>
        /// <param name="DataType">The OleDb data type</param>
        /// <returns>True if numeric</returns>
        public static bool SchemaDataTypeIsNumeric(int DataType)
        {
            switch ((OleDbType)DataType)
            {
                case OleDbType.SmallInt:
                case OleDbType.Integer:
                case OleDbType.Single:
                case OleDbType.Double:
                case OleDbType.Currency:
                case OleDbType.Decimal:
                case OleDbType.TinyInt:
                case OleDbType.UnsignedTinyInt:
                case OleDbType.UnsignedSmallInt:
                case OleDbType.UnsignedInt:
                case OleDbType.BigInt:
                case OleDbType.UnsignedBigInt:
                case OleDbType.Numeric:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Determines if the OleDb data type is a date
        /// </summary>
        /// <param name="DataType">The OleDb data type</param>
        /// <returns>True if date type</returns>
        public static bool SchemaDataTypeIsDate(int DataType)
        {
            switch ((OleDbType)DataType)
            {
                case OleDbType.Date:
                case OleDbType.Filetime: 
                case OleDbType.DBDate: 
                case OleDbType.DBTimeStamp:
                    return true;
                default:
                    return false;
            }
        }

        // this should only be queried for reporting - not shaping or connection picker!!!
       protected static bool ShowHiddenObjects(Connection conn)
        {
            // The property must be present and parse as true. A missing key means hidden objects
            // stay hidden.
            return conn.Properties.TryGetValue("XL3_SHOWHIDDEN", out var showStr) && SchemaStringToBool(showStr); 

        }
       /// <summary>
       /// Determines if the hierarchy should be shown, based on whether its visible or hidden friendly
       /// </summary>
       /// <param name="conn"></param>
       /// <param name="hierarchy"></param>
       /// <returns></returns>
       protected static bool ShowHierarchy(Connection conn, Dictionary<string, string> hierarchy)
       {
           // The connection-level switch overrides the per-hierarchy flag, so hidden hierarchies
           // are shown when it is set.
           if (ShowHiddenObjects(conn))
           {
               return true;
           }
           // A missing or unparsable HIERARCHY_IS_VISIBLE value counts as visible. Only an
           // explicit "false" hides the hierarchy.
           if (hierarchy.TryGetValue("HIERARCHY_IS_VISIBLE", out var showStr) &&
               Boolean.TryParse(showStr, out var show)) 
           {
               return show;
           }
           return true;
       }

        #endregion 

        #region "Virtual methods"

        // in reality - Cellset properties are limited to having one COLUMN, but this code is considered to be highly general purpose;
        // used for both Cellsets[] and queries native results
        public static int CellPropertyIndex(Report rep, string Property)
        {
            // VALUE itself never gets a property index; -1 is returned for it, the same as for a
            // property that is not in the list.
            if (Property == "VALUE")
                    return -1;
            // VALUE is answered outside the property list, so later properties shift down one
            // slot. With CellProperties ["FORMATTED_VALUE","VALUE","FORE_COLOR"], FORE_COLOR is at
            // 2 and maps to 1, while FORMATTED_VALUE stays at 0.
            int valueOffset = rep.CellProperties.IndexOf("VALUE");
            int offset = rep.CellProperties.IndexOf(Property); 
            // A property that is not listed yields -1, whether or not VALUE is present.
            if (offset==-1) 
                    return -1; 
            if (valueOffset==-1) 
                return offset;
            // The shift applies only to properties after VALUE. Properties before it keep their
            // raw position.
            if (valueOffset<offset) 
                return offset-1; 
            return offset;      
        }


        /// <summary>
        /// Gets the session calculation settings for a connection
        /// </summary>
        /// <param name="Conn">The connection in which to get the settings</param>
        /// <returns>Current SessionCalculationSettings instance</returns>
        public SessionCalculationSettings GetSessionCalculationSettings(Connection Conn)
        {
            var sess = GetSessionConnection(Conn); 
            // A connection whose session cannot be created gives null here instead of throwing.
            return sess == null ? null : sess.CalculationSettings; 
        }


        /// <summary>
        /// Gets the session calculations for a connection
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <returns>The OLAP data access object</returns>
        public IReadOnlyList<ISessionCalculation> GetSessionCalculations(Connection Conn)
        {
            var result = GetSessionConnection(Conn);

            // An empty array is returned instead of null, so callers can enumerate without
            // checking.
            if (result == null || result.MdxObjectScripts.Count == 0)
                return new ISessionCalculation[0];
            else
                return result.MdxObjectScripts.Values.ToList().AsReadOnly();
        }


        /// <summary>
        /// Register the calc settings for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="settings">that are settings to use</param>
        public void RegisterCalcSettings(Connection Conn, SessionCalculationSettings settings)
        {
            var sess = GetSessionConnection(Conn); 
            // Without a session there is nowhere to keep the settings, so they are dropped
            // silently.
            if (sess == null)
                return; 


            sess.CalculationSettings = settings;
        }




        /// <summary>
        /// Registers a calculated member for the session.
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="Member">The member</param>
        public virtual void RegisterCalcMember(Connection Conn, SessionMember Member)
        {
            // Passing false as the fourth argument asks for the create script. The unregister path
            // passes true to get the drop script for the same member.
            RegisterCalcMember(Conn,
                Member.GetCalculatedUniqueName(Conn.Cube.Value),
                new MdxInstruction(MdxGenerator.GenerateMdxScript(this, Conn, Member, false, true)),
                Member);
        }

        /// <summary>
        /// Registers a calculated member for the session.
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the member</param>
        /// <param name="Create">The instruction to create the member</param>
        /// <param name="Calc">The calculation by which it was created</param>
        protected virtual void RegisterCalcMember(Connection Conn, string UniqueName, CustomInstruction Create, ISessionCalculation Calc)
        {
            RegisterCalcMember(Conn, UniqueName, Create, null, false, false, Calc);
        }

        /// <summary>
        /// Registers a calculated member for the session.
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the member</param>
        /// <param name="Create">The instruction to create the member</param>
        /// <param name="Drop">The instruction to drop the member</param>
        /// <param name="DropIfExists">True to drop it before recreating</param>
        /// <param name="IgnoreDropErrors">True to ignore any errors dropping the member</param>
        /// <param name="Calc">The calculation by which it was created</param>
        protected virtual void RegisterCalcMember(Connection Conn, string UniqueName, CustomInstruction Create, CustomInstruction Drop,
            bool DropIfExists, bool IgnoreDropErrors, ISessionCalculation Calc)
        {
            RegisterCalcObject(Conn, UniqueName, Create, Drop, DropIfExists, IgnoreDropErrors, MdxObjectTypes.Member, Calc);
        }

        /// <summary>
        /// Registers a calculated set for the session.

        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="Set">The set</param>
        public virtual void RegisterCalcSet(Connection Conn, SessionSet Set)
        {
            RegisterCalcSet(Conn, 
                Set.GetCalculatedUniqueName(Conn.Cube.Value), 
                new MdxInstruction(MdxGenerator.GenerateMdxScript(this, Conn, Set, false, true)),
                Set);
        }

        /// <summary>
        /// Registers a calculated set for the session.

        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the member</param>
        /// <param name="Create">The MDX instruction to create the member</param>
        /// <param name="Calc">The calculation by which it was created</param>
        protected virtual void RegisterCalcSet(Connection Conn, string UniqueName, CustomInstruction Create, 
            ISessionCalculation Calc)
        {
            RegisterCalcSet(Conn, UniqueName, Create, null, false, false, Calc);
        }

        /// <summary>
        /// Registers a calculated set for the session.

        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the set</param>
        /// <param name="Create">The MDX instruction to create the set</param>
        /// <param name="Drop">The instruction to drop the set</param>
        /// <param name="DropIfExists">True to drop it before recreating</param>
        /// <param name="IgnoreDropErrors">True to ignore any errors dropping the set</param>
        /// <param name="Calc">The calculation by which it was created</param>
        protected virtual void RegisterCalcSet(Connection Conn, string UniqueName, CustomInstruction Create, CustomInstruction Drop,
            bool DropIfExists, bool IgnoreDropErrors, ISessionCalculation Calc)
        {
            RegisterCalcObject(Conn, UniqueName, Create, Drop, DropIfExists, IgnoreDropErrors, MdxObjectTypes.Set, Calc);
        }

        /// <summary>
        /// Registers a session script    
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="Script">The script to create</param>
        public virtual void RegisterCalcScript(Connection Conn, SessionScript Script)
        {
            // Scripts get no drop form here. Once registered, they stay for the life of the
            // session.
            var instruction = new MdxInstruction(MdxGenerator.GenerateMdxScript(this, Conn, Script));
            RegisterCalcScript(Conn, instruction, Script);
        }


        public virtual void RegisterCalcScript(Connection Conn, CustomInstruction scriptMdx, SessionScript Script)
        {
            // The key comes from Script.Order, so two scripts with the same order share a name.
            // Only the first one is executed; later ones are skipped.
            var name = "XL3_MDX_SCRIPT_" + Script.Order.ToString();
            // The script runs before it is recorded. If execution throws, nothing is recorded, and
            // a later call will try again.
            if (!MdxObjectExists(Conn, MdxObjectTypes.Script, name))
            {
                ExecuteNonQuery(Conn, scriptMdx);
                MdxObjectAdd(Conn, MdxObjectTypes.Script, name, scriptMdx, Script);
            }
        }

        /// <summary>
        /// Adds an MDX object to the session
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="MdxObjectType">The type of the MDX object</param>
        /// <param name="UniqueName">The unique name</param>
        /// <param name="Create">The MDX instruction to create the object</param>
        /// <param name="calc">The calculation by which it was created</param>
        protected void MdxObjectAdd(Connection Conn, MdxObjectTypes MdxObjectType, string UniqueName, CustomInstruction Create, ISessionCalculation calc)
        {
            // The MdxObjectType and Create arguments are not used for storage. Members, sets and
            // scripts share one name space per session.
            var sess = GetSessionConnection(Conn);
            if (sess == null)
                return; 
            // Dictionary.Add throws on a duplicate key. Every caller checks MdxObjectExists first
            // so the same name is never added twice.
            sess.MdxObjectScripts.Add(UniqueName, calc);
        }

        /// <summary>
        /// Determines if an MDX object exists on the connection
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="MdxObjectType">The type of the MDX object</param>
        /// <param name="UniqueName">The unique name of the object</param>
        /// <returns>True if the object exists, false otherwise</returns>
        protected bool MdxObjectExists(Connection Conn, MdxObjectTypes MdxObjectType, string UniqueName)
        {
            var sess = GetSessionConnection(Conn);
            if (sess == null)
                return false; 

            // The lookup is by name only, whatever MdxObjectType is passed.
            return sess.MdxObjectScripts.ContainsKey(UniqueName);
        }

        /// <summary>
        /// Removes an MDX object from the session
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="MdxObjectType">The type of the MDX object</param>
        /// <param name="UniqueName">The unique name of the object</param>
        protected void MdxObjectRemove(Connection Conn, MdxObjectTypes MdxObjectType, string UniqueName)
        {
            var sess = GetSessionConnection(Conn);
            if (sess == null)
                return; 
            // Removing a name that is not present is a no-op.
            sess.MdxObjectScripts.Remove(UniqueName);
        }


        /// <summary>
        /// Gets the session connection
        /// </summary>
        /// <param name="Conn">The connection</param>
        protected virtual SessionConnection GetSessionConnection(Connection Conn) 
        {
            SessionConnection sess;
            // Sessions are keyed by the connection session key, not by the Connection instance.
            // Connections that map to the same key share calculations.
            string ckey = GetConnectionSessionKey(Conn);

            if (!m_Sessions.TryGetValue(ckey, out sess))
            {                
                // The session is created lazily on first use. The second lookup can still miss if
                // InitSession did not store one, and then null is returned.
                InitSession(Conn, ckey);
                m_Sessions.TryGetValue(ckey, out sess);
            }

            return sess; 
        }

        /// <summary>
        /// Registers a calculated member or set for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the member</param>
        /// <param name="Create">The instruction to create the object</param>
        /// <param name="Drop">The instruction to drop the object</param>
        /// <param name="DropIfExists">True to drop it before recreating</param>
        /// <param name="IgnoreDropErrors">True to ignore any errors dropping the member</param>
        /// <param name="MdxObjectType">The type of the object being registered</param>
        /// <param name="Calc">The calculation by which it was created</param>
        protected virtual void RegisterCalcObject(Connection Conn, string UniqueName, CustomInstruction Create, CustomInstruction Drop,
            bool DropIfExists, bool IgnoreDropErrors, MdxObjectTypes MdxObjectType, ISessionCalculation Calc)
        {
            // Both texts are built up front. DropCmd is null when no Drop instruction was given,
            // and it is executed only when the provider supports custom calculations.
            string Cmd = Create == null ? null : GetCommandText(Conn, Create);
            string DropCmd = Drop == null ? null : GetCommandText(Conn,Drop);

            // Without CUSTOM_CALCULATION_SUPPORT no MDX is sent. The object is only tracked in the
            // session dictionary, so the registry stays in step either way.
            bool customCalcSupport = GetProviderSupportsProp(Conn, "CUSTOM_CALCULATION_SUPPORT");
            bool CalcMemberCreated = true; 

            // An existing name is replaced only when DropIfExists is set. Otherwise the earlier
            // definition is kept and the new Create is neither run nor recorded.
            if (MdxObjectExists(Conn, MdxObjectType, UniqueName))
            {
                if (DropIfExists)
                {
                    try
                    {
                        if (customCalcSupport)
                        {
                            _logger.Information("Running non-query {Query}", DropCmd);
                            using (_logger.DebugTimer("Running non-query")) {
                                ExecuteNonQuery(Conn, DropCmd);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Drop errors are swallowed only when the caller asked for that and the
                        // error comes from the server side. Any other failure propagates, and the
                        // object stays registered.
                        if (!(IgnoreDropErrors && IsAdomdException(ex)))
                            throw;
                    }
                    // The entry is removed even when a drop error was ignored, so the new create
                    // below can be added without a duplicate-key failure.
                    MdxObjectRemove(Conn, MdxObjectType, UniqueName);
                }
                else
                    CalcMemberCreated = false;
            }
            if (CalcMemberCreated)
            {
                if (customCalcSupport)
                {
                    _logger.Information("Running non-query {Query}", Cmd);
                    using (_logger.DebugTimer("Running non-query")) {
                        // If creation throws, the object is not added. A dropped predecessor has
                        // already been removed by then, so the name is left free.
                        ExecuteNonQuery(Conn, Cmd);
                    }
                }
                // The object is recorded only after the create command succeeded. This keeps the
                // registry matching what exists on the server.
                MdxObjectAdd(Conn, MdxObjectType, UniqueName, Create, Calc);
            }

            // This runs on every path, including when nothing was created, so dependent schema
            // caches are always flushed.
            OnCalcObjectsChanged(Conn);
        }

        /// <summary>
        /// Unregisters a calculation or MDX object.  No errors are swallowed on failure: takes place when the connection/session expires.
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        protected void UnregisterCalculations(Connection Conn)
        {
            SessionConnection sess;
            string ckey = GetConnectionSessionKey(Conn);

            // The session is looked up and nothing is removed or dropped here.
            m_Sessions.TryGetValue(ckey, out sess);
        }

        /// <summary>
        /// Unregisters a calculated member for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="Member">The member</param>
        /// <param name="IgnoreErrors">True to ignore any errors</param>        
        public virtual void UnregisterCalcMember(Connection Conn, SessionMember Member, bool IgnoreErrors)
        {
            // True as the fourth argument produces the drop form of the member's script.
            UnregisterCalcMember(Conn,
                Member.GetCalculatedUniqueName(Conn.Cube.Value),
                new MdxInstruction(MdxGenerator.GenerateMdxScript(this, Conn, Member, true, true)),
                IgnoreErrors);
        }

        /// <summary>
        /// Unregisters a calculated member for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the member</param>
        /// <param name="Drop">The MDX instruction to drop the calculation member</param>
        /// <param name="IgnoreErrors">True to ignore any errors</param>        
        public virtual void UnregisterCalcMember(Connection Conn, string UniqueName, CustomInstruction Drop,
            bool IgnoreErrors)
        {
            UnregisterCalcObject(Conn, UniqueName, Drop, IgnoreErrors, MdxObjectTypes.Member);
        }

        /// <summary>
        /// Unregisters a calculated set for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="Set">The Set</param>
        /// <param name="IgnoreErrors">True to ignore any errors</param>        
        public virtual void UnregisterCalcSet(Connection Conn, SessionSet Set, bool IgnoreErrors)
        {
            UnregisterCalcSet(Conn, 
                Set.GetCalculatedUniqueName(Conn.Cube.Value),
                new MdxInstruction(MdxGenerator.GenerateMdxScript(this, Conn, Set, true, true)),
                IgnoreErrors);
             
        }

        /// <summary>
        /// Unregisters a calculated member for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the set</param>
        /// <param name="Drop">The instruction to drop the calculated member</param>
        /// <param name="IgnoreErrors">True to ignore any errors</param>        
        public virtual void UnregisterCalcSet(Connection Conn, string UniqueName, CustomInstruction Drop,
            bool IgnoreErrors)
        {
            UnregisterCalcObject(Conn, UniqueName, Drop, IgnoreErrors, MdxObjectTypes.Set);
        }

        /// <summary>
        /// Unregisters a calculated set or member for the session.  If the custom calc provider is supported, do not issue any MDX
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        /// <param name="UniqueName">The unique name of the object</param>
        /// <param name="Drop">The instruction to drop the calculated member</param>
        /// <param name="IgnoreErrors">True to ignore any errors</param>        
        /// <param name="MdxObjectType">The type of the object being registered</param>
        protected void UnregisterCalcObject(Connection Conn, string UniqueName, CustomInstruction Drop, bool IgnoreErrors, MdxObjectTypes MdxObjectType)
        {
            string DropCmd = Drop == null ? null : GetCommandText(Conn, Drop);

            // Unregistering a name that was never registered only flushes caches; no drop is sent.
            if (MdxObjectExists(Conn, MdxObjectType, UniqueName))
            {
                bool customCalcSupport = GetProviderSupportsProp(Conn, "CUSTOM_CALCULATION_SUPPORT");

                try
                {
                    if (customCalcSupport)
                    {
                        _logger.Information("Running non-query {Query}", DropCmd);
                        using (_logger.DebugTimer("Running non-query")) {
                            ExecuteNonQuery(Conn, DropCmd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A swallowed drop error still removes the local entry. The server object may
                    // then outlive the record of it.
                    if (!(IgnoreErrors && IsAdomdException(ex)))
                        throw;
                }
                MdxObjectRemove(Conn, MdxObjectType, UniqueName);
            }

            OnCalcObjectsChanged(Conn);
        }

        /// <summary>
        /// Called when calculations are created or dropped.  This gives the opportunity to perform cache flushing if necessary 
        /// </summary>
        /// <param name="Conn">The connection to execute the session calculation creation</param>
        protected virtual void OnCalcObjectsChanged(Connection Conn)
        {
            // These schemas can list session calculations, so cached rows would go stale once
            // members or sets change.
            UserCacheClearSchema(Conn, Schemas.Measures);
            UserCacheClearSchema(Conn, Schemas.Sets);
            UserCacheClearSchema(Conn, Schemas.LevelsPerUserInfo);
            UserCacheClearSchema(Conn, Schemas.Csdl);
            UserCacheClearSchema(Conn, Schemas.Columns);
            UserCacheClearSchema(Conn, Schemas.Kpis);
        }

        private void UserCacheClearSchema(Connection Conn, Guid Schema)
        {
            _UserCache.Clear(Conn, Schema, GetCachePolicy(Conn, Schema));
        }

        /// <summary>
        /// Cancels the accessor
        /// </summary>
        public virtual void Cancel()
        {
            // Only the generator currently in use is cancelled. If none exists, the call does
            // nothing.
            _currentMdxGenerator?.Cancel();
        }

        /// <summary>
        /// Used in connection with DataAccess to preempt the data access when impersonated
        /// 
        /// This should be used with caution as it may well stop concurrency violations for on-demand calls
        /// </summary>
        /// <remarks>Primarily used for GEN2 provider as this is <b>not</b> the right way to use the spec</remarks>
        public virtual bool StopImpersonatingDuringDataAccess { get; set; }
        
        // Allows for impersonation prior to accessing peer data source.
        protected virtual IDisposable AccessData()
        {
            // Where impersonation is unavailable, null is returned. A using block accepts null, so
            // callers need no special case.
            if (!WindowsImpersonationScope.IsSupported) return null;
            // Enforcing the user identity takes priority over StopImpersonatingDuringDataAccess.
            // With both set, the call impersonates and does not revert.
            if (CanEnforceUserIdentity && EnforceUserIdentity)
            {
                _logger.Verbose("AccessData calling Impersonate()");
                return WindowsImpersonationScope.Impersonate(_ident);
            }
            _logger.Verbose("AccessData StopImpersonatingDuringDataAccess set to {StopImpersonatingDuringDataAccess}", StopImpersonatingDuringDataAccess);
            if (this.StopImpersonatingDuringDataAccess)
            {
                // The returned scope reverts to the process identity until it is disposed.
                return WindowsImpersonationScope.RevertToProcess();
            }
            return null;
        }

        protected void LogIdentity(string message)
        {
            // The check avoids fetching the current Windows identity when verbose logging is off.
            if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                _logger.Verbose("Identity for {message} is {WindowsIdentityName}", message, TalmeVio.Data.WindowsImpersonationScope.GetCurrentIdentity()?.Name);
            }
        }

        /// <summary>
        /// Executes a command and retries it with a re-signin up to three times for some different errors
        /// </summary>
        /// <param name="Conn">The connection object that the command is executing on</param>
        /// <param name="Command">The command to execute</param>
        protected void ExecuteCommandWithRetry(Connection Conn, Action<Connection> Command)
        {
            LogIdentity("ExecuteCommandWithRetry before AccessData");
            // The command and any retry run under the same identity scope. The scope ends only
            // after the retry returns.
            using (AccessData())
            {
                LogIdentity("ExecuteCommandWithRetry after AccessData");
                try
                {
                    Command(Conn);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Retryable Exception found");
                    // Only one retry is made. An exception thrown by RetryCommand is not caught
                    // again here.
                    if (ShouldRetryCommand(Conn, ex, out var closeConnections))
                    {
                        _logger.Debug("Retrying Command");
                        RetryCommand(Conn, Command, closeConnections);
                    }
                    else
                    {
                        _logger.Error(ex, "Non Retryable Exception");
                        // A bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
        }

        protected bool TryGetExceptionErrorCode(Connection conn, Exception ex, out int errorCode)
        {
            if (TryGetExceptionErrorCodeImpl(conn, ex, out errorCode))
                return true;

            // The inner-exception chain is walked until one level yields a code. The outermost
            // recognised code wins.
            return (ex.InnerException != null && TryGetExceptionErrorCode(conn, ex.InnerException, out errorCode));
        }

        public virtual bool ExceptionHasCause(Connection conn, Exception ex, ExceptionCauses cause)
        {
             // Only CannotOpenCube is recognised here. Every other cause returns false unless an
             // override handles it.
             if (TryGetExceptionErrorCode(conn, ex, out var errorCode) &&
                 errorCode == CubeDoesNotExistOrNotProcessed &&
                 cause == ExceptionCauses.CubeDoesNotExistOrNotProcessed)
                 return true;
            return false;
        }

        protected IDisposable NoRetry(Connection conn) => new NoRetryHandler(conn);

        /// <summary>
        /// Determines if a command should be retried
        /// </summary>
        /// <param name="Conn">The connection object for the command</param>
        /// <param name="ex">The exception that was thrown</param>
        /// <returns>True if we should retry the command</returns>
        protected bool ShouldRetryCommand(Connection Conn, Exception ex, out bool closeConnections) 
        {
            // An explicit connection property decides alone and skips error-code analysis. When it
            // is present, existing connections are never closed before the retry.
            if (Conn.Properties.TryGetValue(RetrySignInIfUnauthorizedProp, out var roleSessions))
            {
                closeConnections = false;
                return SchemaStringToBool(roleSessions);
            }

            return ShouldRetryCommandImpl(Conn, ex, out closeConnections);
        }


        protected virtual bool ShouldRetryCommandImpl(Connection Conn, Exception ex, out bool closeConnections) 
        {
            // Error-code based retries close every connection first, because the failed session
            // state cannot be reused.
            closeConnections = true; 
            int ErrorCode;
            //Go through inner exceptions looking for SQL Server specific error codes
            if (TryGetExceptionErrorCodeImpl(Conn, ex, out ErrorCode))
            {
                _logger.Debug("Got Error code {errorCode}", ErrorCode);
                // These codes mark a session or connection that was lost or rolled back by the
                // server, where running the same command again can succeed.
                var retryError = ErrorCode == SessionInvalidDueToStructuralChangesErrorCode
                                 || ErrorCode == OperationCancelledByLockingConflictsErrorCode
                                 || ErrorCode == ProactiveCachingCancelledErrorCode
                                 || ErrorCode == SessionCancelledByAnotherTransactionErrorCode
                                 || ErrorCode == ConnectionInvalidSessionErrorCode
                                 || ErrorCode == ConnectionSockedResetErrorCode;

                // An unauthorized error is retried only after a successful fresh sign-in, and only
                // for connections carrying a security token.
                if (!retryError && ErrorCode == ConnectionUnauthorizedErrorCode && RetrySignInIfUnauthorized(Conn))
                {
                    _logger.Debug("Unauthorized, going to TrySignIn()");
                    if (TrySignIn(Conn))
                    {
                        retryError = true;
                    }
                }
                return retryError;
            }

            // An exception with no error code is retried only when it signals a lost connection.
            if (ex is LostConnectionException)
            {
                return true;
            }

            // This recursion goes through ShouldRetryCommand again, so the property override also
            // applies to inner exceptions and can reset closeConnections.
            return (ex.InnerException != null && ShouldRetryCommand(Conn, ex.InnerException, out closeConnections));
        }

        protected virtual bool RetrySignInIfUnauthorized(Connection conn)
        {
            return conn.Properties.ContainsKey("XL3_SECURITYTOKEN");

        }

        protected virtual void ClearConnectionForSignIn(Connection Conn)
        {
            // The stale token is removed so the sign-in does not reuse it. If the sign-in fails,
            // the connection has no token left.
            Conn.Properties.Remove("XL3_SECURITYTOKEN");
        }

        protected virtual bool TrySignIn(Connection Conn)
        {
            var authorizationService = ServiceProvider.Current.GetInstance<IAuthenticationChecker>();
            // When sign-in is not possible, the token is left alone and no retry happens.
            if (!authorizationService.CanSignIn)
                return false;

            ClearConnectionForSignIn(Conn);

            return authorizationService.TrySignIn(Conn);
        }

        /// <summary>
        /// Retries a command
        /// </summary>
        /// <param name="Conn">The object of the command to retry</param>
        /// <param name="Command">The command to retry</param>
        protected void RetryCommand(Connection Conn, Action<Connection> Command, bool closeConnections)
        {
            if (closeConnections)
            {
                // The sessions are copied before closing because CloseConnections may empty
                // m_Sessions. The copy is what lets their calculations be re-registered on the new
                // connections.
                var sessions = m_Sessions.Values.ToArray();
                CloseConnections();
                foreach (var session in sessions)
                {
                    ReRegisterMdxObjects(session);
                }
            }
            // The retry runs without a catch. A second failure goes straight to the caller.
            Command(Conn);
        } 

        /// <summary>
        /// When connection opened, when there are toggled fields, this is called to ensure that the cube is available.  
        /// SSAS does all kinds of odd things on open/save/close with a multi-dimensional cube when its cube source
        /// could not be loaded.  Best bet is to catch this early and not to let the user do something like a regular save.
        /// </summary>
        /// <param name="conn">The connection to check is OK</param>
        public virtual bool CheckCubeIsAvailable(Connection conn)
        {
            if (GetProviderSupportsProp(conn, "MDX"))
            {
                // Closing brackets are doubled so a cube name containing "]" stays a single
                // bracketed identifier. For example, "Sales]2" becomes "[Sales]]2]". An empty
                // select fails fast if the cube cannot be opened.
                var instruction = new MdxInstruction("select from [" + conn.Cube.Value?.Replace("]", "]]") + "]");
                ExecuteNonQuery(conn, instruction);
            }

            // The method returns true or throws; it never returns false.
            return true;
        }

         #endregion
    
        #region "ExecuteNonQuery, ExecuteQueryReader, ExecuteValueReader

        /// <summary>
        /// Execute a non-query on the connection and a given instruction
        /// </summary>
        /// <param name="Conn">The connection to execute the non query on</param>
        /// <param name="Instruction">The instruction to execute</param>
        /// <returns>The object instance returned by the non-query</returns>
        public virtual object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
        {
            string cmdText = GetCommandText(Conn, Instruction);
            _logger.Information("Running non-query {Query}", cmdText);
            using (_logger.DebugTimer("Running non-query")) {
                return ExecuteNonQuery(Conn, cmdText);
            }
        }

        /// <summary>
        /// Executes a query on the specified connection and calls the callback handler to process results.  The 
        /// report object that was used to create the query doesn't need to have executed.  An MDX
        /// select query will automatically be prepared based on the contents of the report and its
        /// connection object.
        /// </summary>
        /// <param name="Conn">The connection to execute the reader on</param>
        /// <param name="Tuple">The tuple to expand in the query</param>
        /// <param name="Handler">The callback to process the results</param>
        public void ExecuteValueReader(Connection Conn, ValueTuple Tuple, QueryReaderHandler Handler)
        {
            StringBuilder SB = new StringBuilder();
            string Comma = "";
            SB.Append("select {("); 
            // Tuple parts are inserted as they are, so each one must already be valid MDX.
            foreach (string t in Tuple.Tuple)
            {
                SB.Append(Comma + t);
                Comma = ",";
            }
            // With tuple members "[A].[x]" and "[B].[y]" this builds "select {([A].[x],[B].[y])}
            // on 0 from [Cube]". That is one cell, like a scalar read.
            SB.Append(")} on 0 from [" + Conn.Cube?.ToString()?.Replace("]", "]]") + "]"); // aka ExecuteScalar 

            var instruction = new MdxSelectInstruction(SB.ToString(), null); 

            ExecuteQueryReader(Conn, instruction, Handler);
        }

        /// <summary>
        /// Gets the number of axes in the select statement generated for a report
        /// </summary>
        /// <param name="Report">The report</param>
        /// <returns>The number of select axes</returns>
        public int GetSelectAxisCount(Report Report)
        {
            return MdxGenerator.GetSelectAxisCount(Report);
        }

        private MdxGeneratorScope CreateMdxGenerator()
        {
            var generator = new MdxGeneratorScope(this);
            generator.CalculationsCreated += Gen_CalculationsCreated;
            return generator;
        }

        private void Gen_CalculationsCreated(object sender, CalculationsCreatedEventArgs e)
        {
            OnCalculationsCreated(e);
        }

        protected string QuoteMdxString(string str)
        {
            return MdxGenerator.QuoteString(str);
        }

        /// <summary>
        /// Raised when calculations are created during MDX generation
        /// </summary>
        public event EventHandler<CalculationsCreatedEventArgs> CalculationsCreated;

        protected void OnCalculationsCreated(CalculationsCreatedEventArgs e)
        {
            CalculationsCreated?.Invoke(this, e);
        }

        /// <summary>
        /// Raised to ask whether a running operation should be cancelled
        /// </summary>
        public event CancelEventHandler PromptForCancel;

        protected void OnPromptForCancel(object sender, CancelEventArgs e)
        {
            PromptForCancel?.Invoke(sender, e);
        }

        /// <summary>
        /// Gets the command properties to apply when querying a report
        /// </summary>
        /// <param name="rep">The report to query</param>
        /// <returns>The command properties, or null if none apply</returns>
        protected virtual MdxCommandPropertyCollection GetCommandProperties(Report rep)
        {
            // The missing-member mode is set only when warnings are off, a non-default member mode
            // is chosen, and the provider supports the property. In every other case null means no
            // extra command properties.
            if (!rep.WarnOnInvalidMembers 
                && rep.CustomSelectionItemMemberMode != CustomSelectionItem.MemberModes.Validate 
                && GetProviderSupportsProp(rep.Connection, "MDX_MISSING_MEMBER_MODE"))
            {
                return new MdxCommandPropertyCollection() { new MdxCommandProperty("MDXMissingMemberMode", "Ignore") };
            }
            return null;
        }

        protected string GetConnectionStringPropertyName(MdxCommandProperty cmdProp)
        {
            if (cmdProp.Name == "MDXMissingMemberMode")
                return "MDX Missing Member Mode";
            // Only MDXMissingMemberMode has a connection-string form. Other properties return
            // null.
            return null;
        }

        /// <summary>
        /// Executes a query on the specified connection and calls the callback handler to process results.  The 
        /// report object that was used to create the query doesn't need to have executed.  An MDX
        /// select query will automatically be prepared based on the contents of the report and its
        /// connection object.
        /// </summary>
        /// <param name="Report">The report to query</param>
        /// <param name="Handler">The callback to process the results</param>
        public virtual void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            string script;
            MdxCommandPropertyCollection commandProps;

            // The generator is disposed before the query runs, so it cannot be cancelled during
            // execution.
            using (var generator = CreateMdxGenerator())
            {
                script = generator.GenerateMdx(Report);
            }

            // Command properties are computed after generation and are passed with the script.
            commandProps = GetCommandProperties(Report);
            _logger.Information("Running query {Query}", script);
            using (_logger.DebugTimer("Running query")) {
                ExecuteQueryReader(Report.Connection, script, Handler, commandProps);
            }
        }

        /// <summary>
        /// Executes an instruction on the specified connection and calls the callback handler to process results.  The 
        /// report object that was used to create the instruction doesn't need to have executed.  
        /// </summary>
        /// <param name="Conn">The connection on which to execute</param>
        /// <param name="Instruction">The instruction to execute</param>
        /// <param name="Handler">The callback to process the results</param>
        public virtual void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, QueryReaderHandler Handler)
        {
            string script = GetCommandText(Conn, Instruction);
            var mdxInstruction = Instruction as MdxInstruction; 
            // Only MdxInstruction carries command properties. Other instruction kinds run without
            // any.
            MdxCommandPropertyCollection commandProps = mdxInstruction == null ? null : mdxInstruction.CommandProperties;
            _logger.Information("Running query {Query}", script);
            using (_logger.DebugTimer("Running query")) {
                ExecuteQueryReader(Conn, script, Handler, commandProps);
            }
        }

        protected virtual QueryReader CreateQueryReader(Connection Conn, XmlReader reader)
        {
            return new QueryReader(this.CurrentCulture, reader, Conn, Aliases);
        }

        protected virtual RowsetXmlReader CreateRowsetQueryReader(Connection Conn, XmlReader reader)
        {
            return new RowsetXmlReader(this.CurrentCulture, reader);
        }
 
        #endregion

        #region "GetCommandText"

        /// <summary>
        /// Gets the MDX command that would be executed by the accessor, when passing a report context.
        /// </summary>        
        public virtual string GetCommandText(Report Report) 
        {
            using (var generator = CreateMdxGenerator())
            {
                return generator.GenerateMdx(Report);
            }
        }

        /// <summary>
        /// Gets the MDX command that would be executed by the accessor, when passing axis and context.
        /// </summary>        
        public virtual string GetCommandText(Connection Conn, TalmeVio.Data.ReportDefinition.Axis Axis)
        {
            using (var generator = CreateMdxGenerator())
            {
                // This text is built without registering a WITH clause for the session.
                generator.EnableRegisteringWithClause = false;
                // the WITH clause for the SP3 and 2005 providers fails when no selected measures are on the axis.
                return generator.GenerateMdx(Conn, Axis, false); ;
            }
        }

        /// <summary>
        /// Gets the MDX command that would be executed by the accessor, when passing axis and context.
        /// </summary>        
        public virtual string GetCommandText(Connection Conn, TalmeVio.Data.ReportDefinition.Dimension Hierarchy)
        {
            using (var generator = CreateMdxGenerator())
            {
                generator.EnableRegisteringWithClause = false;
                return generator.GenerateMdx(Conn, Hierarchy);
            }
        }

        /// <summary>
        /// Gets the MDX command text for the instruction
        /// </summary>
        /// <param name="Conn">The connection to use</param>
        /// <param name="Instruction">The instruction to obtain the text for</param>
        /// <returns>The instruction text</returns>
        public virtual string GetCommandText(Connection Conn, CustomInstruction Instruction)
        {
            using (var generator = CreateMdxGenerator())
            {
                generator.EnableRegisteringWithClause = false;
                return generator.GenerateMdx(Conn, Instruction);
            }
        }

        /// <summary>
        /// Gets the MDX command that would be executed by the accessor, when passing a calculation as a context.
        /// </summary>        
        public virtual string GetCommandText(Connection Conn, CalculatedMember Calculation)
        {
            using (var generator = CreateMdxGenerator())
            {
                generator.EnableRegisteringWithClause = false;
                return generator.GenerateMdx(Conn, Calculation);
            }
        }

        #endregion

        #region Mdx needed for CalculationTemplates

        /// <summary>
        /// Get a list of calculation templates for the custom calculation gui
        /// </summary>
        /// <param name="Conn">The connection on which to get the templates</param>
        /// <param name="calcSettings">The calc settings object</param>
        /// <param name="inReportContext">Whether the calc is being created inside a report context</param>
        /// <param name="allowTimeShortcutFunctions">Whether time calculations are being created on a time dimension</param>
        /// <returns>A collection of calculation template instances</returns>
        public virtual List<MdxCalculationTemplate> GetMdxCalculationTemplates(Connection Conn, SessionCalculationSettings calcSettings, bool inReportContext, bool allowTimeShortcutFunctions)
        {
            return MdxGenerator.GetMdxCalculationTemplates(this, Conn, calcSettings, inReportContext, allowTimeShortcutFunctions);
        }

        /// <summary>
        /// Resolves an MDX calculation template, using the template object, arguments and report context
        /// </summary>
        /// <param name="Rep">The report that contains the template context</param>
        /// <param name="Template">The MDX calculation template</param>
        /// <param name="Args">The template arguments</param>
        /// <returns>An MDX string with the resolved arguments</returns>
        public virtual string ResolveMdxCalculationTemplate(Report Rep, MdxCalculationTemplate Template, MdxCalculationTemplateArguments Args)
        {
            using (var generator = CreateMdxGenerator())
            {
                return generator.ResolveMdxCalculationTemplate(Rep, Template, Args);
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Get all variables on the connection
        /// </summary>
        /// <param name="Conn">The connection from which to get the variables</param>
        /// <returns>A list of variables defined on the connection</returns>
        public virtual List<Dictionary<string, string>> GetVariables(Connection Conn)
        {
            // The base implementation defines no variables. Subclasses override this to report
            // real ones.
            return new List<Dictionary<string, string>>(); 
        }


        /// <summary>
        /// Gets the current values for variables into the cube
        /// </summary>
        /// <param name="Conn">The connection from which to get the variables</param>
        /// <param name="Name">The variable name</param>
        /// <returns>A list of variable default values as Data Objects</returns>
        public virtual List<Data.Access.VariableValue> GetVariableDefaultValues(Connection Conn, string Name)
        {
            return new List<Data.Access.VariableValue>(); 
        }


        /// <summary>
        /// Gets the current values for variables, even during cell calculation/dynamic variables (don't use) 
        /// </summary>
        /// <param name="Conn">The connection from which to get the variables</param>
        /// <param name="Name">The variable name</param>
        /// <returns>A list of variable values as Data Objects</returns>
        public virtual List<Data.Access.VariableValue> GetVariableCurrentValues(Connection Conn, string Name)
        {
            return new List<Data.Access.VariableValue>(); 
        }


        /// <summary>
        /// Updates the values of available variables on a report
        /// </summary>
        /// <param name="rep">The report on which to update the variables</param>        
        protected internal void UpdateVariableValues(Report rep)
        {
            // Connection variables are updated before report variables, so report-level values are
            // applied last.
            UpdateVariableValues(rep.Connection, rep.Connection.Variables);
            UpdateVariableValues(rep.Connection, rep.Variables);    
        }

        /// <summary>
        /// Updates the values of available variables on a report
        /// </summary>
        /// <param name="Conn">The connection on which to update the variables</param>        
        protected internal void UpdateVariableValues(Connection conn)
        {
            UpdateVariableValues(conn, conn.Variables);
        }       
   
        #endregion

    }
}
