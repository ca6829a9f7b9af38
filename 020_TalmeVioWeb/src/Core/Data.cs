/*
 * Builds a data engine for one culture. It turns two capability flags and application settings
 * into provider options, registers the standard and Dorrilia providers, and then attaches the
 * shared in-memory cache and per-connection-type settings read from application settings. Protocol
 * settings are built once, on first use, and reused by every engine. Some steps write static
 * properties of XmlaConnection, so each call to CreateDataEngine changes process-wide values as
 * well as the returned engine. Most per-type settings are written only when their configuration is
 * present or their type is registered, so the engine keeps its own defaults otherwise.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Cache;
using System.Net.Configuration;
using System.Runtime.Caching;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Providers;
using TalmeVio.Identity;

namespace TalmeVio.Web.Core
{
    public class Data
    {
        public static DataEngine CreateDataEngine(CultureInfo currentCulture, bool canConnectToCubes, bool canConnectToTables)
        {
            // Options are built first because both Register calls receive them, and they carry the
            // capability flags and factory-type choices.
            DataProviderOptions options = CreateDataProviderOptions(canConnectToCubes, canConnectToTables);

            DataEngine result = new DataEngine(currentCulture, null, null);
            // Providers must be registered before any settings are applied, because the
            // IsRegistered checks below depend on which types these calls added.
            StandardDataProviders.Register(result, options);
            DorriliaDataProviders.Register(result);

            // Every engine gets MemoryCache.Default, so entries cached through one engine are
            // visible to all others in the process.
            result.Cache = Cache;

            result.StopImpersonatingDuringDataAccess = AppSettings.StopImpersonatingDuringDataAccess;
            result.StopImpersonatingDuringRelationalDataAccess = AppSettings.StopImpersonatingDuringRelationalDataAccess;

            // This static is assigned on every call, so the most recently created engine decides
            // the value for all XMLA connections.
            TalmeVio.Data.AnalysisServices.Xmla.XmlaConnection.SafeHttpAccessorDomain = AppSettings.SafeHttpAccessorDomain;
            // The list is replaced only when it is configured, so an unset value leaves any
            // earlier list in place. Entries that differ only in letter case count as one.
            if (AppSettings.SafeHttpAccessorDomainList != null)
            {
                TalmeVio.Data.AnalysisServices.Xmla.XmlaConnection.SafeHttpAccessorDomainList = new HashSet<string>(AppSettings.SafeHttpAccessorDomainList, StringComparer.InvariantCultureIgnoreCase);
            }

            // set the AODM settings
            if (AppSettings.AnalysisServicesAzureStopImpersonatingDuringDataAccess.HasValue)
            {
                result.Settings[ConnectionType.AnalysisServicesAzure] = new AnalysisServicesAzureSettings()
                {
                    StopImpersonatingDuringDataAccess = AppSettings.AnalysisServicesAzureStopImpersonatingDuringDataAccess.Value
                };
            }

            // set the AA settings, excluding local cubes and PowerPivot
            if (AppSettings.AnalysisServicesRequiresEffectiveUser.HasValue)
            {
                // Local cube, PowerPivot and types without their own settings are skipped, and the
                // same flag is applied to every remaining Analysis Services type.
                foreach (ConnectionType ct in DataExtensions.AnalysisServicesTypes.Where(ct => !ct.IsAnalysisServicesLocalCube() && !ct.IsPowerPivot() && result.HasOwnSettings(ct)))
                {
                    // If the stored object is null or not an AnalysisServicesSettings, a new one
                    // is stored in its place.
                    AnalysisServicesSettings settings = result.Settings[ct] as AnalysisServicesSettings;
                    if (settings == null)
                    {
                        settings = new AnalysisServicesSettings() { };
                        result.Settings[ct] = settings;
                    }

                    settings.RequiresEffectiveUser = AppSettings.AnalysisServicesRequiresEffectiveUser.Value;
                }
            }

            // set the Essbase settings
            if (AppSettings.EssbaseEnsureHierarchyInUniqueNames.HasValue || AppSettings.EssbaseCaptionType != null)
            {
                // If only the caption type is configured, EnsureHierarchyInUniqueNames falls back
                // to false.
                var essbaseSettings = new EssbaseSettings()
                {
                    EnsureHierarchyInUniqueNames = AppSettings.EssbaseEnsureHierarchyInUniqueNames.GetValueOrDefault(false)
                };
                // The outer check accepts an empty string, so an empty caption type with the flag
                // unset still writes settings with false and Caption.
                if (!AppSettings.EssbaseCaptionType.IsNullOrEmpty())
                {
                    essbaseSettings.CaptionType = AppSettings.EssbaseCaptionType.ParseEnum<EssbaseSettings.CaptionTypes>();
                }
                else
                {
                    essbaseSettings.CaptionType = EssbaseSettings.CaptionTypes.Caption;
                }
                result.Settings[ConnectionType.Essbase] = essbaseSettings;
            }

            // With no log path, pooling on and closing off, nothing is written. For example,
            // setting SapHanaCloseConnectionPools to true alone is enough to write all three
            // values.
            if (result.IsRegistered(ConnectionType.SapHana) && (!AppSettings.SapHanaLogPath.IsNullOrEmpty() || !AppSettings.SapHanaUseConnectionPool || AppSettings.SapHanaCloseConnectionPools))
            {
                result.Settings[ConnectionType.SapHana] = new SapHanaSettings()
                {
                    LogPath = AppSettings.SapHanaLogPath,
                    UseConnectionPool = AppSettings.SapHanaUseConnectionPool,
                    CloseConnectionPools = AppSettings.SapHanaCloseConnectionPools
                };
            }

            if (result.IsRegistered(ConnectionType.TM1))
            {
                // Only the configured properties are assigned; the others keep TM1Settings
                // defaults. An empty namespace string counts as configured, because the test is
                // against null.
                if (AppSettings.TM1CheckSslCertificates.HasValue || AppSettings.TM1UseServerAsHost.HasValue || AppSettings.TM1DefaultCAMNamespace != null)
                {
                    var tm1ODataSettings = new TM1Settings();
                    if (AppSettings.TM1CheckSslCertificates.HasValue)
                    {
                        tm1ODataSettings.CheckSslCertificates = AppSettings.TM1CheckSslCertificates.Value;
                    }
                    if (AppSettings.TM1UseServerAsHost.HasValue)
                    {
                        tm1ODataSettings.UseServerAsHost = AppSettings.TM1UseServerAsHost.Value;
                    }
                    if (AppSettings.TM1DefaultCAMNamespace != null)
                    {
                        tm1ODataSettings.DefaultCAMNamespace = AppSettings.TM1DefaultCAMNamespace;
                    }
                    result.Settings[ConnectionType.TM1] = tm1ODataSettings;

                }
            }

            if (result.IsRegistered(ConnectionType.Dorrilia))
            {
                // The direct cast throws if the configured environment is of another type.
                var dorriliaSettings = new DorriliaSettings()
                {
                    EnvironmentName = ((TalmeVio.Environments.EnvironmentConfiguration)AppSettings.Dorrilia.Environment).Name,
                    CdaAppType = "talmevio-web"
                };
                // An unset config value keeps the default that DorriliaSettings already holds.
                dorriliaSettings.UseDataCenterBaseUrl = AppSettings.Dorrilia.UseDataCenterBaseUrl.GetValueOrDefault(dorriliaSettings.UseDataCenterBaseUrl);
                result.Settings[ConnectionType.Dorrilia] = dorriliaSettings;
            }

            // Both Lordanor types must be registered, because they share a single settings object.
            if (result.IsRegistered(ConnectionType.Lordanor) && result.IsRegistered(ConnectionType.LordanorTag))
            {
                // If no LordanorImpersonation instance is available, neither Lordanor type
                // receives settings.
                if (ServiceProvider.Current.TryGetInstance(out LordanorImpersonation lordanorImpersonation))
                {
                    var lordanorSettings = new LordanorSettings() { Impersonator = lordanorImpersonation };
                    // Both keys hold the same object, so a change made through one is seen through
                    // the other.
                    result.Settings[ConnectionType.Lordanor] = result.Settings[ConnectionType.LordanorTag] = lordanorSettings;
                }
            }

            return result;
        }



        public static ConnectionProtocolSettings ProtocolSettings => _protocolSettings.Value;

        /// <summary>
        /// The Lazy&lt;T&gt; default mode builds the value once, even under concurrent first
        /// access. Protocol settings changed later are not picked up.
        /// </summary>
        private static readonly Lazy<ConnectionProtocolSettings> _protocolSettings = new Lazy<ConnectionProtocolSettings>(CreateProtocolSettings);

        private static ConnectionProtocolSettings CreateProtocolSettings()
        {
            var result = new ConnectionProtocolSettings();
            // Each protocol takes its configured value, or keeps the default from the
            // ConnectionProtocolSettings constructor when unset.
            result.SapHana = AppSettings.SapHanaProtocol.GetValueOrDefault(result.SapHana);
            result.SapBW = AppSettings.SapBWProtocol.GetValueOrDefault(result.SapBW);
            result.Teradata = AppSettings.TeradataProtocol.GetValueOrDefault(result.Teradata);
            result.PowerBiCloud = AppSettings.PowerBiCloudProtocol.GetValueOrDefault(result.PowerBiCloud);
            result.Ixnelia = AppSettings.IxneliaProtocol.GetValueOrDefault(result.Ixnelia);
            result.AtScale = AppSettings.AtScaleProtocol.GetValueOrDefault(result.AtScale);
            return result;
        }

        private static DataProviderOptions CreateDataProviderOptions(bool canConnectToCubes, bool canConnectToTables)
        {
            DataProviderOptions result = new DataProviderOptions
            {
                Protocols = ProtocolSettings,
                CanConnectToCubes = canConnectToCubes,
                CanConnectToTables = canConnectToTables
            };

            // update the MSOLAP Essbase provider to use the TalmeVio XMLA one
            if (AppSettings.EssbaseUseTalmeVioXmla.GetValueOrDefault())
            {
                result.FactoryTypes[ConnectionType.Essbase] = XmlaFactoryTypes.TalmeVio;
            }

            // The JSON maps connection types to factory types. Malformed JSON makes
            // DeserializeObject throw, and CreateDataEngine fails with it.
            if (!string.IsNullOrEmpty(AppSettings.DataEngineFactoryTypesJson))
            {
                var types = JsonConvert.DeserializeObject<Dictionary<ConnectionType, XmlaFactoryTypes>>(AppSettings.DataEngineFactoryTypesJson);
                result.UpdateFactoryTypes(types);
            }

            XmlaFactoryTypes cubeBuilderType;
            if (string.IsNullOrEmpty(AppSettings.CubeBuilderType))
            {
                // With no cube builder type configured, 64-bit processes use AdomdNuGet and others
                // use Adomd10.
                cubeBuilderType = ApplicationInfo.Is64Bit ? XmlaFactoryTypes.AdomdNuGet : XmlaFactoryTypes.Adomd10;
            }
            else
            {
                // Matching is exact and case-sensitive. "Adomd15" selects AdomdNuGet, and any
                // other text, including "adomd13", falls back to Adomd10 even on 64-bit.
                switch (AppSettings.CubeBuilderType)
                {
                    case "Adomd13":
                        cubeBuilderType = XmlaFactoryTypes.Adomd13;
                        break;
                    case "Adomd15":
                        cubeBuilderType = XmlaFactoryTypes.AdomdNuGet;
                        break;
                    default:
                        cubeBuilderType = XmlaFactoryTypes.Adomd10;
                        break;
                }
            }
            // This is assigned after the JSON overrides, so any local cube entry from the JSON is
            // replaced here.
            result.FactoryTypes[ConnectionType.AnalysisServicesLocalCube] = cubeBuilderType;

            return result;
        }

        public static ObjectCache Cache => MemoryCache.Default;
    }
}
