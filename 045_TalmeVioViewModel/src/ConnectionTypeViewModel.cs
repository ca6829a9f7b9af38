/*
 * Wraps one connection kind together with a resolver kind and derives from them the flags and
 * captions that a connection dialog binds to. The kind is held as an untyped object that may be a
 * ConnectionType, a RelationalConnectionType or another value. IsVisible and IsEnabled combine
 * feature overrides, white-label mode, licence checks and the connections already in the workbook.
 * The Has and Show properties decide which server, file, logon, authentication, database and cube
 * fields apply, and several build on one another, such as HasServer and HasLogon on HasFilename.
 * Static GetQueryLanguage and ReplaceQueryLanguage overloads map a query, object or connection
 * kind to a language name and substitute it into a label.
 */
#region Using Directives

using TalmeVio.Data.AnalysisServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;

#endregion

namespace TalmeVio.ViewModel
{
    #region Supporting Classes

    //----------------------------------------------------------------------------
    public class ConnectionTypeViewModel : ViewModelBase
    {
        #region Constructor

        //......................................................
        public ConnectionTypeViewModel(ApplicationContext ctx, object connType, ResolverTypes resolverType)
            : base(ctx)
        {
            // Type is an object so that one view model can stand for either enum family or another
            // value. Most checks below use Equals or type patterns, which yield false for a value
            // of the other family.
            Type = connType;
            // ResolverType is fixed for the instance. It feeds licensing in IsVisible and
            // IsEnabled, and it drives IsIMS (Transport), IsSai360 (Dorrilia), IsTalmeVioDemo and
            // HasHiddenServer (Public).
            ResolverType = resolverType;
        }
        #endregion

        #region Properties

        //......................................................
        public ResolverTypes ResolverType { get; private set; }

        //......................................................
        public object Type { get; private set; }

        //......................................................
        public object UiType
        {
            // Returns the same object as Type, with no conversion.
            get { return Type; }
        }
        #endregion

        #region Type Properties

        //......................................................
        public bool IsVisible
        {
            get
            {
                // The string form feeds the override and hidden-list lookups; it is null when Type
                // is null.
                var strType = Type?.ToString();

                // The steps run in strict precedence. A non-null override answer decides outright,
                // before the hidden list, white-label mode, licensing or workbook checks, so an
                // override of true even shows a type the switch below hides, such as
                // MicrosoftAS2005. A missing override service or a null answer falls through.
                bool? ovrCheck = FeatureService.ConnectionTypeOverride?.CheckOverride(strType);
                if (ovrCheck != null)
                    return (bool)ovrCheck;

                // The hidden-list match ignores case, and the == true comparison treats a missing
                // list as no match.
                if (FeatureService.ConnectionTypesAlwaysHidden?.Contains(strType, StringComparer.OrdinalIgnoreCase) == true)
                    return false;

                // In Ixnelia white-label mode only ConnectionType.Ixnelia stays visible; every
                // other type, relational ones included, is hidden here.
                if (WhiteLabelController.IsIxnelia(_ctx.LicenseCheck.WhiteLabelType))
                    return IsIxnelia;

                // Likewise, the closed Dorrilia mode shows only ConnectionType.Dorrilia and ends
                // the check for every other type.
                if (WhiteLabelController.IsDorriliaClosed(_ctx.LicenseCheck.WhiteLabelType))
                    return ConnectionType.Dorrilia.Equals(Type);


                // Types not named in this switch leave it without a result and reach the resolver
                // and add-in checks at the end.
                if (Type is ConnectionType connectionType)
                {
                    switch (connectionType)
                    {
                        case ConnectionType.IcCube:
                        case ConnectionType.Mondrian:
                        case ConnectionType.AtScale:
                        case ConnectionType.TalmeVioDataProxy:
                        case ConnectionType.Jedox:
                        case ConnectionType.Lordanor:
                            // These types depend on the licence alone, checked with
                            // ResolverTypes.None even when the instance has a resolver.
                            return _ctx.LicenseCheck.CanConnect(Type, ResolverTypes.None);
                        // Once the overrides above have passed, IMS2005 is always shown and the
                        // next three types are always hidden.
                        case ConnectionType.IMS2005:
                            return true;
                        case ConnectionType.MicrosoftAS2000:
                        case ConnectionType.MicrosoftAS2005:
                        case ConnectionType.OracleOlap:
                            return false;
                        case ConnectionType.QlikSense:
                        case ConnectionType.QlikCloud:
                        case ConnectionType.PowerPivot:
                        case ConnectionType.EssbaseCloud:
                            // These appear only when the workbook already holds a connection of
                            // the same type; for example, a workbook with a PowerPivot connection
                            // shows PowerPivot, while an empty workbook hides it.
                            return ConnectionTypeExists;
                    }
                }


                if (Type is RelationalConnectionType relationalType)
                {
                    switch (relationalType)
                    {
                        // Informix breaks out without a result, so it is judged by the resolver
                        // and add-in rules below like any unlisted relational type.
                        case RelationalConnectionType.Informix:
                            break;
                        case RelationalConnectionType.PowerBICloud:
                            // The relational PowerBICloud value is licence-gated without a
                            // resolver, like the multidimensional group above.
                            return _ctx.LicenseCheck.CanConnect(Type, ResolverTypes.None);
                        case RelationalConnectionType.SparkSql:
                            return true;
                        case RelationalConnectionType.Oracle:
                        case RelationalConnectionType.Sybase:
                        case RelationalConnectionType.SapHana:
                            // Oracle, Sybase and SapHana are shown only if the workbook already
                            // has a relational connection of that type.
                            return ConnectionTypeExists;
                    }
                }

                // Any remaining type with a resolver is shown when the licence allows that type
                // and resolver pairing.
                if (ResolverType != ResolverTypes.None)
                    return _ctx.LicenseCheck.CanConnect(Type, ResolverType);

                // Without a resolver, a type is visible unless the TM1 VisAddin mode is on, in
                // which case the licence decides. For example, SQLite with no resolver outside
                // that mode is visible.
                return !_ctx.LicenseCheck.IsTM1VisAddin
                    || _ctx.LicenseCheck.CanConnect(Type, ResolverTypes.None);
            }
        }


        //......................................................
        public bool ConnectionTypeExists
        {
            get
            {
                // Each enum family is matched against its own workbook list: ConnectionType
                // against Connections and RelationalConnectionType against RelationalConnections.
                // A null Type, or one of any other kind, yields false without reading the
                // workbook.
                if (Type != null && Type is ConnectionType)
                    return _ctx.Workbook.Connections.Any(conn => (ConnectionType)Type == conn.Type);
                else if (Type != null && Type is RelationalConnectionType)
                    return _ctx.Workbook.RelationalConnections.Any(conn => (RelationalConnectionType)Type == conn.Type);

                return false;
            }
        }
        //......................................................
        public bool IsEnabled
        {
            get
            {
                // The local cube type is always disabled, and this is checked before and apart
                // from the licence.
                if( ConnectionType.AnalysisServicesLocalCube.Equals( Type ) )
                    return false;

                // This check uses the instance's own resolver, unlike the None passed for several
                // types in IsVisible. With no LicenseCheck, the null-conditional gives null and ??
                // true enables the type.
                var canConnect = _ctx.LicenseCheck?.CanConnect(Type, ResolverType);
                return canConnect ?? true;
            }
        }
        //......................................................
        public bool AddToWorkbook
        {
            // Constant true for every type and resolver.
            get { return true; }
        }


        //......................................................
        public bool IsIxnelia
        {
            // This flag and the IsX flags after it compare Type with one or two enum values
            // through Equals, so a value from the other enum family never matches, even with the
            // same numeric value.
            get { return ConnectionType.Ixnelia.Equals(Type); }
        }


        //......................................................
        public bool IsSapHana
        {
            get { return ConnectionType.SapHana.Equals(Type); }
        }


        //......................................................
        public bool IsSapBW
        {
            get { return ConnectionType.SapBW.Equals(Type); }
        }


        //......................................................
        public bool IsEssbase
        {
            get { return ConnectionType.EssbaseRest.Equals(Type) || ConnectionType.Essbase.Equals(Type); }
        }


        //......................................................
        public bool IsTM1
        {
            get { return ConnectionType.TM1.Equals(Type); }
        }


        //......................................................
        public bool IsBritevio
        {
            get { return ConnectionType.Britevio.Equals(Type); }
        }


        //......................................................
        public bool IsInterSystemsIris
        {
            get { return ConnectionType.InterSystemsIris.Equals(Type); }
        }


        //......................................................
        public bool IsJedox
        {
            get { return ConnectionType.Jedox.Equals(Type); }
        }


        //......................................................
        public bool IsIMS
        {
            // IsIMS and IsSai360 look at ResolverType, not Type. IsIMS is true for any type opened
            // through the Transport resolver, and IsSai360 for any type opened through the
            // Dorrilia resolver.
            get { return ResolverType.Equals(ResolverTypes.Transport); }
        }


        //......................................................
        public bool IsSai360
        {
            get { return ResolverType.Equals(ResolverTypes.Dorrilia); }
        }


        //......................................................
        public bool IsPowerPivot
        {
            // The pattern rules out relational and other values before calling the IsPowerPivot
            // extension, so the extension only ever receives a ConnectionType.
            get { return Type is ConnectionType type && type.IsPowerPivot(); }
        }


        //......................................................
        public bool IsPowerBiCloud
        {
            // Covers ConnectionType.PowerBiCloud and PowerBiCloudXmla only; the relational
            // PowerBICloud value belongs to another enum and does not count here, see
            // IsTalmeVioProxy.
            get { return ConnectionType.PowerBiCloud.Equals(Type) || ConnectionType.PowerBiCloudXmla.Equals(Type); }
        }


        //......................................................
        public bool IsAnalysisServicesAzure
        {
            get { return ConnectionType.AnalysisServicesAzure.Equals(Type); }
        }


        //......................................................
        public bool IsPivotDefinition
        {
            get { return Type is ConnectionType type && type.IsPivotDefinition(); }
        }


        //......................................................
        public bool IsMSAccess
        {
            get { return RelationalConnectionType.Access.Equals(Type); }
        }


        //......................................................
        public bool IsMSExcel
        {
            get { return RelationalConnectionType.Excel.Equals(Type); }
        }


        //......................................................
        public bool IsCsv
        {
            get { return RelationalConnectionType.Csv.Equals(Type); }
        }


        //......................................................
        public bool IsJoinedTable
        {
            get { return RelationalConnectionType.JoinedTable.Equals(Type); }
        }


        //......................................................
        public bool IsOdcFile
        {
            // The ODC entry is matched with == against ConnectionViewModelBase.OdcFileConnection
            // rather than by an enum value.
            get { return Type == ConnectionViewModelBase.OdcFileConnection; }
        }


        //......................................................
        public bool IsApplicationInsights
        {
            get { return ConnectionType.ApplicationInsights.Equals(Type); }
        }


        //......................................................
        public bool IsGoogleService
        {
            // Spans both families: GoogleAnalytics from ConnectionType and GoogleBigQuery from
            // RelationalConnectionType.
            get { return ConnectionType.GoogleAnalytics.Equals(Type) || RelationalConnectionType.GoogleBigQuery.Equals(Type); }
        }


        //......................................................
        public bool IsSqlServerAzure
        {
            get { return RelationalConnectionType.Azure.Equals(Type); }
        }


        //......................................................
        public bool IsLordanor
        {
            get { return ConnectionType.Lordanor.Equals(Type); }
        }
        #endregion

        #region Show / Has Properties

        //......................................................
        public bool ShowConnectButton
        {
            get
            {
                // The connect button is hidden for relational OracleEssbase, the Excel 2013 demo
                // type and joined tables; every other type gets one.
                if (RelationalConnectionType.OracleEssbase.Equals(Type) || ConnectionType.TalmeVioDemoExcel2013.Equals(Type) || IsJoinedTable)
                    return false;

                return true;
            }
        }


        //......................................................
        public bool ShowRangePicker
        {
            // Only relational OracleEssbase gets the range picker, and it is the same type for
            // which ShowConnectButton is false.
            get { return RelationalConnectionType.OracleEssbase.Equals(Type); }
        }


        //......................................................
        public bool IsTalmeVioDemo
        {
            // The demo is identified by a pair: the AnalysisServicesAzure type together with the
            // Public resolver. The same type under another resolver counts as an ordinary Azure
            // connection.
            get { return ConnectionType.AnalysisServicesAzure.Equals(Type) && ResolverType == ResolverTypes.Public; }
        }


        //......................................................
        public bool HasServer
        {
            get
            {
                // File-based types are settled first, so a type in HasFilename never reports a
                // server. For example, AnalysisServicesAzure returns false here even though the
                // ConnectionType branch below would return true.
                if (HasFilename)
                    return false;

                if (IsGoogleService)
                    return false;

                // Every multidimensional type has a server apart from the listed exceptions and
                // the demo pairing.
                if (Type is ConnectionType)
                {
                    if (ConnectionType.PowerPivot.Equals(Type))
                        return false;

                    if (ConnectionType.TalmeVioDemoExcel2013.Equals(Type))
                        return false;

                    if (ConnectionType.Dorrilia.Equals(Type))
                        return false;

                    if (IsTalmeVioDemo)
                        return false;

                    return true;
                }

                // For relational types, ODBC, OleDB, OracleEssbase, JoinedTable and SapHana have
                // no server field; any other, such as Snowflake, returns true.
                switch ((RelationalConnectionType)Type)
                {
                    case RelationalConnectionType.ODBC:
                    case RelationalConnectionType.OleDB:
                    case RelationalConnectionType.OracleEssbase:
                    case RelationalConnectionType.JoinedTable:
                    case RelationalConnectionType.SapHana:
                        return false;
                }

                return true;
            }
        }


        //......................................................
        public bool ShowServer
        {
            get
            {
                // PowerPivot-family types, as judged by the IsPowerPivot extension, and joined
                // tables are hidden on top of whatever HasServer decides.
                if (IsPowerPivot || IsJoinedTable)
                    return false;

                return HasServer;
            }
        }


        //......................................................
        public bool HasHiddenServer
        {
            // True for PowerBiCloud, PowerPivot, any local cube type accepted by the
            // IsAnalysisServicesLocalCube extension, or any type under the Public resolver.
            get { return Type.Equals(ConnectionType.PowerBiCloud) || Type.Equals(ConnectionType.PowerPivot) || (Type is ConnectionType && ((ConnectionType)Type).IsAnalysisServicesLocalCube()) || ResolverType.Equals(ResolverTypes.Public); }
        }


        //......................................................
        public bool HasFilename
        {
            get
            {

                // File-based types are Access, Excel, CSV, AnalysisServicesAzure, PowerBiCloud and
                // the ODC entry; both HasServer and HasLogon consult this list.
                if (IsMSAccess
                    || IsMSExcel
                    || IsCsv
                    || ConnectionType.AnalysisServicesAzure.Equals(Type)
                    || ConnectionType.PowerBiCloud.Equals(Type)
                    || IsOdcFile
                    )
                    return true;

                return false;
            }
        }

        //......................................................
        public bool ShowFilename
        {
            get { return HasFilename; }
        }


        //......................................................
        public bool HasLogon
        {
            get
            {
                // The demo check comes first so that the demo, which is AnalysisServicesAzure,
                // gets no logon even though the next check would show one.
                if (IsTalmeVioDemo)
                    return false;

                // This must come before the HasFilename test: AnalysisServicesAzure and
                // PowerBiCloud are both in HasFilename, so moving it down would hide their logon
                // fields.
                if (IsPowerBiCloud || IsAnalysisServicesAzure)
                    return true;

                // The remaining types lose the logon when they are file-based, opened through the
                // Transport or Dorrilia resolver, PowerPivot, joined, Google, OracleEssbase, the
                // Excel 2013 demo or one of the two Lordanor values. All others keep it.
                if (HasFilename
                    || IsIMS
                    || IsSai360
                    || IsPowerPivot
                    || IsJoinedTable
                    || IsGoogleService
                    || RelationalConnectionType.OracleEssbase.Equals(Type)
                    || ConnectionType.TalmeVioDemoExcel2013.Equals(Type)
                    || ConnectionType.PowerPivot.Equals(Type)
                    || ConnectionType.Lordanor.Equals(Type)
                    || ConnectionType.LordanorTag.Equals(Type)
                    )
                    return false;

                return true;
            }
        }


        //......................................................
        public bool HasPasswordAuthenticationType
        {
            get
            {
                // Password authentication is offered by default; only PlanningAnalyticsCloud, the
                // Dorrilia resolver and Lordanor-family types drop it.
                if (ConnectionType.PlanningAnalyticsCloud.Equals(Type))
                    return false;

                if (IsSai360)
                    return false;

                if (Type is ConnectionType type && type.IsLordanor())
                    return false;

                return true;
            }
        }


        //......................................................
        public bool HasAzureAuthenticationType
        {
            get
            {
                if (IsSai360)
                    return false;

                // Apart from the resolver exclusion, only ConnectionType values accepted by the
                // IsAnalysisServices extension offer Azure authentication; relational types never
                // do.
                return Type is ConnectionType type && type.IsAnalysisServices();
            }
        }


        //......................................................
        public bool HasSamlAuthenticationType
        {
            get { return ConnectionType.SapHana.Equals(Type); }
        }


        //......................................................
        public bool HasOAuthAuthenticationType
        {
            get 
            {
                // The Sai360 resolver hides OAuth before any per-type match, so it wins even for
                // Dorrilia or AAS types.
                if (IsSai360)
                    return false;

                // After the resolver check, OAuth works as an allow-list. Listed single types come
                // first, then any Lordanor-family ConnectionType and any Spark-family relational
                // type; anything unmatched falls through to false.
                if( ConnectionType.AnalysisServicesAzure.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.PowerBiCloudXmla.Equals( Type ))
                {
                    return true;
                }

                if( RelationalConnectionType.Azure.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.PlanningAnalyticsCloud.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.TM1.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.Britevio.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.Ixnelia.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.Dorrilia.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.PowerBiCloud.Equals( Type ))
                {
                    return true;
                }

                if( ConnectionType.MicrosoftFabric.Equals( Type ))
                {
                    return true;
                }

                if( RelationalConnectionType.Snowflake.Equals( Type ))
                {
                    return true;
                }

                if( Type is ConnectionType type1 && type1.IsLordanor())
                {
                    return true;
                }

                if ( Type is RelationalConnectionType type2 && type2.IsSpark())
                {
                    return true;
                }

                return false;
            }
        }
        //......................................................
        public bool HasCookiesAuthenticationType
        {
            // Cookie authentication belongs to Britevio alone, which also appears in the PAT and
            // OAuth checks, so Britevio offers all three of those methods.
            get { return ConnectionType.Britevio.Equals(Type); }
        }

        //......................................................
        public bool HasPatAuthenticationType
        {
            get
            {
                if (ConnectionType.Britevio.Equals(Type))
                    return true;

                // Relational types that the IsSpark extension accepts also offer PAT.
                return Type is RelationalConnectionType type && type.IsSpark();
            }
        }


        //......................................................
        public bool HasIdentityProviders
        {
            // Enumerates IdentityProviders, which builds a fresh array on each read, so this is
            // true exactly for Lordanor-family types.
            get { return IdentityProviders.Any(); }
        }


        //......................................................
        public IEnumerable<IdentityProviders> IdentityProviders
        {
            get
            {
                if( Type is ConnectionType type && type.IsLordanor())
                {
                    // Only Lordanor types offer identity providers. For all others the list is
                    // empty, so HasIdentityProviders is false.
                    return new[] { Identity.IdentityProviders.AzureAD, Identity.IdentityProviders.MAC };
                }
                return Enumerable.Empty<IdentityProviders>();
            }
        }


        //......................................................
        public IdentityProviders? SelectedIdentityProvider
        {
            get
            {
                if( Type is ConnectionType type && type.IsLordanor())
                {
                    // The provider is read from Settings.LordanorSettings rather than from a field
                    // of this instance.
                    return Settings.LordanorSettings.IdP;
                }
                return null;
            }
            set
            {
                // The setter is allowed only for Lordanor types with a non-null value. Any other
                // combination throws, so bindings must set it only when HasIdentityProviders is
                // true.
                if (Type is ConnectionType type && type.IsLordanor() && value != null)
                {
                    Settings.LordanorSettings.IdP = value.Value;
                    // The change notification comes after the write, so bound controls that
                    // re-read the getter see the stored value.
                    OnPropertyChanged(nameof(SelectedIdentityProvider));
                    return;
                }
                throw new InvalidOperationException();
            }
        }


        //......................................................
        public bool HasVariables
        {
            // Variables are offered only for ConnectionType.SapHana, the same type that gets SAML
            // authentication and extra info.
            get { return ConnectionType.SapHana.Equals(Type); }
        }


        //......................................................
        public bool ShowLogon
        {
            get { return HasLogon; }
        }


        //......................................................
        public bool ShowLogOut
        {
            // Matches exactly the two types that LogOutAsync acts on.
            get { return ConnectionType.Lordanor.Equals(Type) || ConnectionType.LordanorTag.Equals(Type); }
        }


        /// <summary>
        /// The authentication service is resolved from ServiceProvider.Current at call time, not
        /// held by the instance.
        /// </summary>
        internal async Task LogOutAsync()
        {
            // Tokens are cleared only for the two Lordanor types that show the log-out button. For
            // every other type this task completes without doing anything.
            if( ConnectionType.Lordanor.Equals(Type) || ConnectionType.LordanorTag.Equals(Type) )
                await ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>().ClearLordanorTokens();
        }

        //......................................................
        public bool HasDatabases
        {
            get
            {
                // Every ConnectionType has a database list except the Excel 2013 demo and
                // ApplicationInsights.
                if (Type is ConnectionType connectionType)
                {
                    if (connectionType == ConnectionType.TalmeVioDemoExcel2013 ||
                        connectionType == ConnectionType.ApplicationInsights)
                        return false;

                    return true;
                }

                else if (Type is RelationalConnectionType relationalType)
                {
                    // The relational types listed here have no database list; others, such as
                    // Databricks, whose caption reads Schemas:, do have one.
                    switch (relationalType)
                    {
                        case RelationalConnectionType.SQLite:
                        case RelationalConnectionType.ODBC:
                        case RelationalConnectionType.OleDB:
                        case RelationalConnectionType.Rest:
                        case RelationalConnectionType.OracleEssbase:
                        case RelationalConnectionType.JoinedTable:
                        case RelationalConnectionType.SapHana:
                        case RelationalConnectionType.Parquet:
                            return false;
                    }

                    return true;
                }

                // A null Type, or a value of neither enum, yields false.
                return false;
            }
        }



        //......................................................
        public bool ShowDatabases
        {
            get
            {
                // The Transport resolver hides the database field for every type.
                if (ResolverType == ResolverTypes.Transport)
                    return false;

                return HasDatabases;
            }
        }


        //......................................................
        public bool HasCubes
        {
            get
            {
                // Only ConnectionType values have cubes; relational and other values fall to the
                // final line and return false. For example, TM1 gives true and ApplicationInsights
                // gives false.
                if (Type is ConnectionType)
                    if (ConnectionType.TalmeVioDemoExcel2013.Equals(Type) || ConnectionType.ApplicationInsights.Equals(Type))
                        return false;

                return Type is ConnectionType;
            }
        }


        //......................................................
        public bool ShowCubes
        {
            get { return HasCubes; }
        }


        //......................................................
        public bool HasCustomConnectionString
        {
            get 
            { 
                // ODBC and OleDB take a full custom connection string, and both are also excluded
                // from HasServer and HasDatabases.
                if( RelationalConnectionType.ODBC.Equals( Type ))
                    return true;

                if( RelationalConnectionType.OleDB.Equals( Type ))
                    return true;

                return false;
            }
        }

        //......................................................
        public bool ShowCustomConnectionString
        {
            get { return HasCustomConnectionString; }
        }


        //......................................................
        public bool ShowConnectionStringOverride
        {
            get
            {
                // The override field is only for relational types without a custom string;
                // multidimensional types never get it. For example, Snowflake gives true, while
                // ODBC and SapHana give false.
                if (Type is RelationalConnectionType && !HasCustomConnectionString)
                {
                    if (RelationalConnectionType.OracleEssbase.Equals(Type) || RelationalConnectionType.SapHana.Equals(Type) || RelationalConnectionType.PowerBICloud.Equals(Type))
                        return false;

                    return true;
                }

                return false;
            }
        }


        //......................................................
        public bool HasPublishPicker
        {
            get
            {
                // Only the Excel 2013 demo type offers the publish picker.
                if (ConnectionType.TalmeVioDemoExcel2013.Equals(Type))
                    return true;

                return false;
            }
        }


        //......................................................
        public bool ShowPublishPicker
        {
            get { return HasPublishPicker; }
        }


        //......................................................
        public bool IsTalmeVioProxy
        {
            // Mixes the two families: the relational PowerBICloud value and
            // ConnectionType.TalmeVioDataProxy both count as the proxy, while
            // ConnectionType.PowerBiCloud does not.
            get { return RelationalConnectionType.PowerBICloud.Equals(Type) || ConnectionType.TalmeVioDataProxy.Equals(Type); }
        }


        //......................................................
        public bool HasExtraInfo
        {
            // IsIMS depends on the resolver, so any type opened through the Transport resolver
            // shows extra info, not just the listed types.
            get { return IsIMS || IsSapHana || IsSqlServerAzure || IsTM1 || IsBritevio  || IsTalmeVioProxy; }
        }


        //......................................................
        public bool ShowExtraInfo
        {
            get { return HasExtraInfo; }
        }


        //......................................................
        public bool AutoConnectOnFilePicker
        {
            get
            {
                // Only the two Power BI cloud values turn off automatic connecting after a file
                // pick; every other type connects.
                if (IsPowerBiCloud)
                    return false;

                return true;
            }
        }

        #endregion
     
        #region Static Methods

        //......................................................
        public static string GetQueryLanguage(IDataSourcedObject obj)
        {
            // Query is preferred, and Report is used only when Query is null; a null obj passes
            // null on and yields an empty string.
            return GetQueryLanguage(obj?.Query ?? obj?.Report);
        }


        //......................................................
        public static string GetQueryLanguage(ITableQuery query)
        {
            // This check must run before the Connection check below. A TabularReport on an
            // Analysis Services connection yields "DAX", whereas the Connection branch would yield
            // "MDX" for the same type. If tr.Connection is null, the check falls through.
            if (query is TabularReport tr &&
                // DiscoverDimension(Query) is TOM, but TabularReport is AS
                // Others could also be of type TabularReport.
                tr.Connection?.Type.IsAnalysisServices() == true)
                return "DAX";

            // The relational connection is checked before the multidimensional one, so a query
            // that carries both reports SQL. A null query reaches the empty string.
            if( query?.RelationalConnection != null)
                return GetQueryLanguage(query.RelationalConnection.Type);

            if( query?.Connection != null)
                return GetQueryLanguage(query.Connection.Type);

            return "";
        }


        //......................................................
        public static string GetQueryLanguage(ConnectionType? connType)
        {
            // A null type falls back to AnalysisServices, and that default result is also the
            // token the private ReplaceQueryLanguage searches for.
            var type = connType ?? ConnectionType.AnalysisServices;
            switch (type)
            {
                case ConnectionType.Lordanor:
                case ConnectionType.LordanorTag:
                    return "XML";
                case ConnectionType.Dorrilia:
                case ConnectionType.Britevio:
                    return "JSON";
                default:
                    // Types not named in the cases give JSON when the IsQlik extension accepts
                    // them and MDX otherwise.
                    if (type.IsQlik())
                        return "JSON";
                    return "MDX";
            }
        }
        
        
        //......................................................
        public static string GetQueryLanguage(RelationalConnectionType? connType)
        {
            // Every relational type, and null too, yields SQL; the argument is never inspected.
            return "SQL";
        }
        
        
        //......................................................
        public static string ReplaceQueryLanguage(string label, IDataSourcedObject obj)
        {
            // The language comes from the object's query, as in
            // GetQueryLanguage(IDataSourcedObject), and is then substituted into the label.
            var lang = GetQueryLanguage(obj);
            return ReplaceQueryLanguage(label, lang);
        }

        
        //......................................................
        public static string ReplaceQueryLanguage(string label, ConnectionType? connType)
        {
            var lang = GetQueryLanguage(connType);
            return ReplaceQueryLanguage(label, lang);
        }


        //......................................................
        public static string ReplaceQueryLanguage(string label, RelationalConnectionType? connType)
        {
            var lang = GetQueryLanguage(connType);
            return ReplaceQueryLanguage(label, lang);
        }


        //......................................................
        private static string ReplaceQueryLanguage(string label, string newLang)
        {
            // The text searched for is the null-type default from
            // GetQueryLanguage(ConnectionType?). If that default is MDX, the label "Edit MDX" with
            // newLang "JSON" becomes "Edit JSON". string.Replace is case-sensitive and swaps every
            // occurrence, and an empty newLang removes the token entirely.
            var lang = GetQueryLanguage(null as ConnectionType?);
            return label.Replace(lang, newLang);
        }
        #endregion

        #region Strings

        //......................................................
        public string ServerCaption
        {
            get
            {
                // The server caption is the same for every type.
                var rv = "Server:";
                return this.GetString(rv);
            }
        }


        //......................................................
        public string DatabasesCaption
        {
            get
            {
                var rv = "Databases:";

                // Dorrilia and InterSystemsIris get their own wording, and at most one of them can
                // match since they are different values.
                if (ConnectionType.Dorrilia.Equals(Type))
                    rv = "Models:";

                if (ConnectionType.InterSystemsIris.Equals(Type))
                    rv = "Namespaces:";

                // The checks for the type family run after the single-type checks, so a Qlik,
                // Lordanor or Essbase match overrides the earlier wording.
                if (Type is ConnectionType connectionType)
                {
                    if (connectionType.IsQlik())
                        rv = "Spaces:";
                    else if (connectionType.IsLordanor())
                        rv = "Tenants:";
                    else if (connectionType.IsEssbase())
                        rv = "Applications:";
                }
                else if (Type is RelationalConnectionType relationalType)
                {
                    // Among relational types only Databricks changes the caption; the others keep
                    // Databases:.
                    if (relationalType == RelationalConnectionType.Databricks)
                        rv = "Schemas:";
                }

                return this.GetString(rv);
            }
        }


        //......................................................
        public string CubesCaption
        {
            get
            {
                var rv = "Cubes:";

                // Dorrilia gets Modules: unless a family check below also matches it and overrides
                // the wording.
                if (ConnectionType.Dorrilia.Equals(Type))
                    rv = "Modules:";

                if (Type is ConnectionType connectionType)
                {
                    // As in DatabasesCaption, the family checks come last and take precedence, and
                    // Britevio is tested at the end of the same chain.
                    if (connectionType.IsQlik())
                        rv = "Apps:";
                    else if (connectionType.IsLordanor())
                        rv = "Models:";
                    else if (connectionType.IsEssbase())
                        rv = "Databases:";
                    else if (connectionType == ConnectionType.Britevio)
                        rv = "Schemas:";
                }

                // Relational types always read Cubes: here, although HasCubes is false for them.
                return this.GetString(rv);
            }
        }


        //......................................................
        public string MeasuresCaption
        {
            get
            {
                var rv = "Measures";

                if (ConnectionType.Dorrilia.Equals(Type))
                    rv = "Line Items";

                // The colon is appended after GetString, so unlike the other captions the text
                // passed in has no colon. For example, Dorrilia yields the GetString result for
                // Line Items followed by a colon.
                return this.GetString(rv) + ":";
            }
        }
        #endregion
    }
    #endregion
}
