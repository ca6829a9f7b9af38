using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Serialization;
using TalmeVio.Consumers;
using TalmeVio.Excel.Licensing.Annotations;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Strategies;

namespace TalmeVio.Excel.Licensing
{
    [LicenseProvider(typeof(TalmeVio.Common.Account))]
    public class LicenseCheck : TalmeVio.Model.ILicenseCheck
    {
        #region Constructors
        /// <summary>
        /// This runs once per AppDomain before first use. If validation fails, every later access
        /// to the type throws TypeInitializationException.
        /// </summary>
        static LicenseCheck()
        {
            LicenseManager.Validate(typeof(LicenseCheck));
        }

        public LicenseCheck(string strFile, string subscriptionFile, string version)
        {
            //Read the license file
            InterceptorPrototypeAnnotation.RateSerializer(strFile);
            // Injection happens only for a licence that is valid now. The refreshes below run even
            // when it is not.
            if (IsValid)
                ViewModel.DependencyInjection.Inject();
            

            if (IsSubscription)
                //Get subscription license
                DownloadNewSubscription(subscriptionFile, false, version);

            // This is not exclusive with the subscription branch. A licence flagged as both is
            // refreshed through both services.
            if (IsEvaulation)
                GetEvaluationLicense(subscriptionFile, false, version);
        }

        private void GetEvaluationLicense(string subscriptionFile, bool force, string version)
        {
            {
                // A registered machine is refreshed only when forced. UpdateStatus always forces.
                if (Registered & !force)
                return;
            }
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(SchemaParamsStatus.FlushMessage(274));
                if (rk != null)
                {
                    string spath = rk.GetValue(SchemaParamsStatus.FlushMessage(362))?.ToString();

                    if (!string.IsNullOrEmpty(spath))
                    {
                        //Get subscription code
                        spath = Path.GetFileNameWithoutExtension(spath);
                        // Only the part of the file name after the last separator is kept and sent
                        // as the code. A name without the separator skips the request entirely.
                        if (spath.Contains(SchemaParamsStatus.FlushMessage(386)))
                        {
                            spath = spath.Substring(spath.LastIndexOf(SchemaParamsStatus.FlushMessage(386)) + 1);

                            var endpointAddress = new System.ServiceModel.EndpointAddress(GetFLURLService(SchemaParamsStatus.FlushMessage(392)));
                            using (var consumer = new Params(new System.ServiceModel.BasicHttpBinding(), endpointAddress))
                            {
                                // This caps each call at 30 seconds, so a constructor that
                                // refreshes can block for that long.
                                consumer.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 0, 30);

                                string machineId = GetMachineID();

                                string requestKey;

                                byte[] requestData;

                                LicensingHelper.ExcludeMessage(LicensingHelper.dispatcher, machineId, version, WindowsIdentity.GetCurrent().Name + SchemaParamsStatus.FlushMessage(0) + spath, out requestKey, out requestData);
                                
                                // The response is accepted only if its signature, checked against
                                // this machine's ID, matches a hash of Data plus StringValue. A
                                // response meant for another machine is rejected.
                                var license_resolveData = consumer.GetData(requestData, requestKey, LicensingHelper.ReflectMessage(LicensingHelper.ComputeMessage(requestKey), LicensingHelper.dispatcher));

                                // Check if the data we're using is even valid, if there's a license to verify.
                                if (!string.IsNullOrEmpty(license_resolveData.Value))
                                {
                                    // Reject the response if its signature doesn't match
                                    if (LicensingHelper.SortMessage(license_resolveData.Value, machineId) !=
                                        LicensingHelper.ComputeMessage(license_resolveData.Data +
                                                                             license_resolveData.StringValue))
                                        throw new Exception(
                                            SchemaParamsStatus.FlushMessage(426));

                                    // Check if the license file exists to be updated
                                    if (!string.IsNullOrEmpty(license_resolveData.Data))
                                    {
                                        byte[] license_buffer =
                                            Convert.FromBase64String(LicensingHelper.SortMessage(license_resolveData.Data, LicensingHelper.dispatcher));
                                        // The buffer goes to QuerySerializer before it is written.
                                        // If that call throws, the file on disk keeps its previous
                                        // contents.
                                        InterceptorPrototypeAnnotation.QuerySerializer(license_buffer);
                                        File.WriteAllBytes(subscriptionFile, license_buffer);
                                    }
                                }
                                else
                                    throw new Exception(SchemaParamsStatus.FlushMessage(454));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This rethrows to the caller. From the constructor, a failed evaluation refresh
                // makes construction fail.
                throw ex;
            }
        }           

        /// <summary>
        /// Updated the subscription status - only applied if we have a license
        /// </summary>
        /// <param name="subscriptionFile"></param>
        public void UpdateStatus(string subscriptionFile)
        {
            // Anything that is not a subscription is refreshed as an evaluation, with an empty
            // version.
            if (IsSubscription)
                DownloadNewSubscription(subscriptionFile, true, Version);
            else
                GetEvaluationLicense(subscriptionFile, true, "");
        }

        /// <summary>
        /// Called when the user schedules a new cancellation for the subscription
        /// </summary>
        /// <param name="subscriptionFile"></param>
        /// <param name="licenseFile"></param>
        public void DeactivateSubscription(string subscriptionFile, string licenseFile)
        {
            {
                //It's Deactivation time!

                try
                {
                    var endpointAddress = new System.ServiceModel.EndpointAddress(GetFLURLService(SchemaParamsStatus.FlushMessage(490)));
                    using (var consumer = new DispatcherSingletonStrategy(new System.ServiceModel.BasicHttpsBinding(), endpointAddress))
                    {
                        consumer.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 0, 30);

                        string machineId = GetMachineID();
                        string requestKey;
                        byte[] requestData;

                        // Deactivation sends an empty version and uses the product descriptor
                        // rather than the dispatcher key used for evaluations.
                        LicensingHelper.ExcludeMessage(ProductDescriptor(), machineId, "", WindowsIdentity.GetCurrent().Name, out requestKey, out requestData);

                        consumer.SetData(requestData, requestKey, LicensingHelper.ReflectMessage(LicensingHelper.ComputeMessage(requestKey), ProductDescriptor()));
                    }
                }
                catch
                {                    
                }

                // File.Delete does not throw when the file is absent. It does throw for a null or
                // malformed path or a missing directory.
                File.Delete(licenseFile);
                File.Delete(subscriptionFile);

            }
        }

        private void DownloadNewSubscription(string subscriptionFile, bool force, string version)
        {
            // Check the subscription expiry date
            TimeSpan expireIn = ExpireDate - System.DateTime.Now;

            // A refresh is requested when the subscription ends within RefreshDays, is not active,
            // is forced, or the caller's version differs from the licence's. For example, with 4
            // days left and RefreshDays at 10, 4 < 10 triggers it. expireIn is taken before the
            // refresh, so the warning below still uses the old date.
            if ((expireIn.Days < RefreshDays || !SubscriptionActive) || force || version != Version)
                GetSubscriptionInfo(force, subscriptionFile, version);

            // Check if we need to show the expiry message
            if (expireIn.Days <= WarningDays)
                ShowMessage = true;
        }

        /// <summary>
        /// Returns the full URL of the given service
        /// </summary>
        /// <returns></returns>
        private string GetFLURLService(string url)
        {
            // Every service URL is built from one shared base plus the given service name.
            return SchemaParamsStatus.FlushMessage(526) + url;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns a string containing an update messages if there is one
        /// </summary>
        public string Message { get; private set; }

        private void GetSubscriptionInfo(bool updateMessage, string strFile, string version)
        {
            {
                // Cleared first so a message from an earlier refresh is never shown for this one.
                Message = "";
                try
                {
                    var endpointAddress = new System.ServiceModel.EndpointAddress(GetFLURLService(SchemaParamsStatus.FlushMessage(490)));
                    using (var consumer = new DispatcherSingletonStrategy(new System.ServiceModel.BasicHttpsBinding(), endpointAddress))
                    {
                        consumer.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 0, 30);

                        string machineId = GetMachineID();

                        string requestKey;

                        byte[] requestData;

                        LicensingHelper.ExcludeMessage(ProductDescriptor(), machineId, version, WindowsIdentity.GetCurrent().Name, out requestKey, out requestData);

                        var checkSubscription = consumer.GetData(requestData, requestKey, LicensingHelper.ReflectMessage(LicensingHelper.ComputeMessage(requestKey), ProductDescriptor()));


                        // Check if there's a subscription to update
                        if (!string.IsNullOrEmpty(checkSubscription.Value))
                        {
                            // Report a mismatching signature instead of overwriting
                            if (LicensingHelper.SortMessage(checkSubscription.Value, machineId) !=
                                LicensingHelper.ComputeMessage(checkSubscription.Data + checkSubscription.StringValue))
                                Message = SchemaParamsStatus.FlushMessage(588);
                            else
                            {
                                // Grab the message first so if the license string is empty we still get a message
                                if (!string.IsNullOrEmpty(checkSubscription.StringValue))
                                    Message = LicensingHelper.SortMessage(checkSubscription.StringValue, ProductDescriptor());

                                // Check if the license file exists to be updated
                                if (!string.IsNullOrEmpty(checkSubscription.Data))
                                {
                                    byte[] license_buffer = Convert.FromBase64String(LicensingHelper.SortMessage(checkSubscription.Data, ProductDescriptor()));
                                    // Same order as the evaluation path: QuerySerializer runs
                                    // before the file is overwritten.
                                    InterceptorPrototypeAnnotation.QuerySerializer(license_buffer);
                                    File.WriteAllBytes(strFile, license_buffer);
                                }
                            }
                        } 
                    }
                }
                catch (Exception)
                {
                    // Any failure while refreshing, network or signature decoding, is reported
                    // through Message rather than thrown, so construction continues.
                    Message = SchemaParamsStatus.FlushMessage(646);
                }
            }
        }

        /// <summary>
        /// Returns true if the license has any information indicating a server; and this server is different to the local machine. E.g. we want to show the message
        /// </summary>
        public bool ShowMessage { get; private set; }

        /// <summary>
        /// Returns the type of the license
        /// </summary>
        private string ProductDescriptor()
        {
            return GetData(SchemaParamsStatus.FlushMessage(692), "");
        }

        public bool IsInternal
        {
            // The comparison ignores case through ToLower, and an empty descriptor never matches.
            get { return (ProductDescriptor().ToLower() == SchemaParamsStatus.FlushMessage(718) || ProductDescriptor().ToLower() == SchemaParamsStatus.FlushMessage(794) || ProductDescriptor().ToLower() == SchemaParamsStatus.FlushMessage(870)); }
        }

        /// <summary>
        /// Returns how many days before expiry the subscription is refreshed
        /// </summary>
        private int RefreshDays { get { return Int32.Parse(GetData(SchemaParamsStatus.FlushMessage(946), SchemaParamsStatus.FlushMessage(974))); } }
        /// <summary>
        /// Returns how many days before expiry a warning is shown
        /// </summary>
        private int WarningDays { get { return Int32.Parse(GetData(SchemaParamsStatus.FlushMessage(982), SchemaParamsStatus.FlushMessage(1014))); } }
        /// <summary>
        /// Returns the subscription end date as stored in the license
        /// </summary>
        public string SubscriptionEndDate
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1020), SchemaParamsStatus.FlushMessage(1044));
            }
        }
        public bool IsTM1VisAddin
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1066), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public string Version
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1110), "");
            }
        }

        private string GetData(string name, string def)
        {
            // The value is returned only when its key is present. Otherwise the caller's default
            // is used, so an absent flag reads as that default.
            if (InterceptorPrototypeAnnotation.DisableSerializer().NewSingleton().ContainsKey(name))
                return InterceptorPrototypeAnnotation.DisableSerializer().NewSingleton()[name].ToString();

            return def;
        }

        public byte[] GetLicense()
        {
            return InterceptorPrototypeAnnotation.PopSerializer();
        }
        #endregion

        #region Resolver methods

        /// <summary>
        /// Returns true if we have a license
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A licence that lacks this entry is never valid, whatever its status or date.
                if (string.IsNullOrEmpty(GetData(SchemaParamsStatus.FlushMessage(1130), "")))
                    return false;

                // Both full and evaluation status count as valid, but only strictly before the
                // expiry date.
                return
                    (InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus == Filters.OpenWebOptions.ValidLicense || InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus == Filters.OpenWebOptions.Evaluation)
                    && DateTime.Now < ExpireDate;
            }
        }
        /// <summary>
        /// Returns true if we have a valid evaluation license
        /// </summary>
        public bool IsEvaulation
        {
            get { return (InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus == Filters.OpenWebOptions.Evaluation); }
        }

        /// <summary>
        /// Returns true if the computer was registered
        /// </summary>
        private bool Registered { get { return GetData(SchemaParamsStatus.FlushMessage(1148), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104); } }

        private bool SubscriptionActive { get { return GetData(SchemaParamsStatus.FlushMessage(1182), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104); } }
        /// <summary>
        /// Returns true if the computer is a subscription
        /// </summary>
        public bool IsSubscription
        {
            get { return GetData(SchemaParamsStatus.FlushMessage(1206), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104); }
        }
        /// <summary>
        /// Returns true if the license is valid for charts within cells only
        /// </summary>
        public bool IsInCellChartsOnly
        {
            get { return GetData(SchemaParamsStatus.FlushMessage(1240), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104); }
        }
        /// <summary>
        /// Returns true if the license is valid for TalmeVio Runtime features
        /// </summary>
        public bool IsRuntimeOnly
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1266), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license allows us to create an offline cube
        /// </summary>
        public bool CanCreateOfflineCube
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1298), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the license is white label and we can hide certain items
        /// </summary>
        public bool IsWhiteLabel
        {
            get
            {
                // White label is on whenever WhiteLabelType is non-empty, which includes the
                // TM1Vis override.
                return !string.IsNullOrEmpty(WhiteLabelType);
            }
        }
        /// <summary>
        /// Returns a string label for the white label type
        /// </summary>
        public string WhiteLabelType
        {
            get
            {
                // The TM1Vis add-in flag overrides any white-label type stored in the licence.
                if (IsTM1VisAddin)
                    return SchemaParamsStatus.FlushMessage(1344);

                return GetData(SchemaParamsStatus.FlushMessage(1360), "");
            }
        }

        /// <summary>
        /// Returns true if the current license has valid access to AS cubes
        /// </summary>
        public bool CanConnectToAS
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1390), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        public bool CanWritebackRelational
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1424), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to Planning Officer cubes
        /// </summary>
        public bool CanConnectToPO
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1474), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to IC cubes
        /// </summary>
        public bool CanConnectToIcCube
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1508), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to SAP Hana cubes
        /// </summary>
        public bool CanConnectToSapHana
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1550), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to TM1 cubes
        /// </summary>
        public bool CanConnectToTM1
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1588), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to Jedox cubes
        /// </summary>
        public bool CanConnectToJedox
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1624), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to Board cubes
        /// </summary>
        public bool CanConnectToAdaptivArtiQ
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1664), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        /// <summary>
        /// Returns true if the current license has valid access to Generic cube type
        /// </summary>
        public bool CanConnectToGenericCube
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1718), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        public bool CanConnectToImsResolver
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1770), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }
        public bool CanConnectToAzureEndpoint
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1822), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public bool IsPivotviewViewer
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1878), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public bool IsPivotviewBuilder
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(1918), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public bool CanDesignSQL
        {
            get
            {
                // Unlike the other flags, the default equals the compared value, so a licence
                // without this entry allows SQL design.
                return GetData(SchemaParamsStatus.FlushMessage(1960), SchemaParamsStatus.FlushMessage(1104)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public bool CanConnectToLordanor
        {
            get
            {
                // This depends only on the white-label type, not on a separate flag.
                return WhiteLabelType == SchemaParamsStatus.FlushMessage(1990) || WhiteLabelType == SchemaParamsStatus.FlushMessage(2008);
            }
        }

        /// <summary>
        /// Returns true if the user is able to connect to the TalmeVio Engine through Relational data.
        /// </summary>
        public bool CanConnectToTalmeVio
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2036), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }


        /// <summary>
        /// Returns true if the current license has valid access to Dorrilia Closed type cubes
        /// </summary>
        public bool IsDorriliaClosed
        {
            get
            {
                return WhiteLabelType == SchemaParamsStatus.FlushMessage(2080);
            }
        }


        /// <summary>
        /// Returns true if the user is able to use Queries.
        /// </summary>
        public bool CanUseQueryTables
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2112), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to use Writeback.
        /// </summary>
        public bool CanUseWriteback
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2152), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to use Small Multiples.
        /// </summary>
        public bool CanUseSmallMultiples
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2188), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to use Messages.
        /// </summary>
        public bool CanUseMessage
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2234), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to create a local cube
        /// </summary> 
        public bool CanCreateLocalCubes
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2266), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to use map features
        /// </summary>
        public bool CanMap
        {
            get
            {
                // Maps are enabled by the presence of any map type, not by a boolean flag.
                return !string.IsNullOrEmpty(MapType);
            }
        }

        /// <summary>
        /// Returns API key for Map features 
        /// </summary>
        public string MapAPIKey
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2310), "");
            }
        }

        // The desktop licence holds one map key, for map data and geocoding alike.
        string TalmeVio.Model.ILicenseCheck.MapGeneralAPIKey => MapAPIKey;
        string TalmeVio.Model.ILicenseCheck.MapGeocodingAPIKey => MapAPIKey;

        /// <summary>
        /// Returns type for Map features
        /// </summary>
        public string MapType
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2334), "");
            }
        }

        /// <summary>
        /// Returns true if the user is able to create a new dashboard definition archive (XLCD)
        /// </summary>        
        public bool CanPublish
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2354), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        /// <summary>
        /// Returns true if the user is able to use their own data.
        /// </summary>
        public bool CanUseOwnData
        {

            get
            {
                // A full licence always allows own data. Other statuses need the explicit flag.
                return InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus == Filters.OpenWebOptions.ValidLicense || GetData(SchemaParamsStatus.FlushMessage(2380), SchemaParamsStatus.FlushMessage(1098)) == SchemaParamsStatus.FlushMessage(1104);
            }
        }

        public bool ExpirationDays_Enabled
        {
            get
            {
                return InterceptorPrototypeAnnotation.DisableSerializer().ComputeSingleton();
            }
        }

        public int ExpirationDays
        {
            get
            {
                return InterceptorPrototypeAnnotation.DisableSerializer().ExpirationDays;
            }
        }

        public string SubInfo
        {
            get
            {
                return GetData(SchemaParamsStatus.FlushMessage(2424), "");
            }
        }

        /// <summary>
        /// Returns the subscriptions expiration day. Returns DateTime.MaxValue if invalid.
        /// </summary>
        public DateTime ExpireDate
        {

            get
            {
                string sd = GetData(SchemaParamsStatus.FlushMessage(2444), "");

                // The stored value is read by fixed position: characters 0-3 are the year, 5-6 the
                // month and 8-9 the day. A non-empty value shorter than 10 characters throws
                // ArgumentOutOfRangeException from Substring.
                if (sd.Length > 0)
                {
                    string year = sd.Substring(0, 4);
                    string month = sd.Substring(5, 2);
                    string day = sd.Substring(8, 2);

                    var parent = DateTime.Now;

                    // Any part that is not numeric falls back to today's part. The combined values
                    // still go to the DateTime constructor, which throws for an impossible date
                    // such as a month of 13.
                    int iyear = parent.Year;
                    if (!Int32.TryParse(year, out iyear))
                        iyear = parent.Year;

                    int imonth = parent.Month;
                    if (!Int32.TryParse(month, out imonth))
                        imonth = parent.Month;

                    int iday = parent.Day;
                    if (!Int32.TryParse(day, out iday))
                        iday = parent.Day;

                    return new DateTime(iyear, imonth, iday);
                }
                else
                    return DateTime.MaxValue;
            }
        }


        /// <summary>
        /// Returns the subscriptions expiration in days. Returns 0 if invalid.
        /// </summary>
        public int ExpirationDays_Current
        {
            get
            {
                return InterceptorPrototypeAnnotation.DisableSerializer().ConcatSingleton();
            }
        }
            
        #endregion

        #region Methods
        /// <summary>
        /// Provides a unique ID for this computer
        /// </summary>
        /// <returns>String Unique Machine ID</returns>
        public string GetMachineID()
        {
            // The flags passed here choose which machine properties form the ID. The same ID is
            // sent in requests and used to check response signatures, so changing them invalidates
            // stored responses.
            return GetterSingletonStrategy.NewModel(true, true, false, true, true, false);
        }

        /// <summary>
        /// Returns an Object Describing all the License Details
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetDetails()
        {
            Dictionary<string, string> returnData;
            returnData = new Dictionary<string, string>();
            // Each fixed entry calls ToString on its value, so a null property here would throw.
            returnData.Add(SchemaParamsStatus.FlushMessage(2468), InterceptorPrototypeAnnotation.DisableSerializer().ExpirationDate.ToString());
            returnData.Add(SchemaParamsStatus.FlushMessage(2500), System.Enum.GetName(typeof(TalmeVio.Serialization.FirstWeekOfYear), InterceptorPrototypeAnnotation.DisableSerializer().LicenseLocation));
            returnData.Add(SchemaParamsStatus.FlushMessage(2534), InterceptorPrototypeAnnotation.DisableSerializer().LicenseServer);
            returnData.Add(SchemaParamsStatus.FlushMessage(2564), System.Enum.GetName(typeof(Filters.OpenWebOptions), InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus));
            returnData.Add(SchemaParamsStatus.FlushMessage(2594), InterceptorPrototypeAnnotation.DisableSerializer().CancelModel().ToString());
            returnData.Add(SchemaParamsStatus.FlushMessage(2646), InterceptorPrototypeAnnotation.DisableSerializer().TrialRestricted.ToString());

            // Licence entries are added after the fixed entries. A licence key equal to one of
            // those names makes Add throw ArgumentException.
            for (int i = 0; i < InterceptorPrototypeAnnotation.DisableSerializer().NewSingleton().Count; i++)
            {
                returnData.Add(InterceptorPrototypeAnnotation.DisableSerializer().NewSingleton().GetKey(i).ToString(), InterceptorPrototypeAnnotation.DisableSerializer().NewSingleton().GetByIndex(i).ToString());
            }

            return returnData;
        }

        public bool CanConnect(object connectionType, Data.ResolverTypes resolverType = Data.ResolverTypes.None, Data.AuthenticationTypes authType = Data.AuthenticationTypes.UsernamePassword)
        {
            // Viewer, TM1Vis and Dorrilia Closed licences each allow exactly one connection type
            // and return before the auth and type checks. The ImsResolver check applies only to
            // the other licences.
            if (IsPivotviewViewer)
            {
                // Pivotview Viewer license is only for Pivotview resolver
                return Data.ConnectionType.PivotTable.Equals(connectionType);
            }
            else if (IsTM1VisAddin)
            {
                // TM1Vis Excel connection type is only allowed
                return Data.ConnectionType.Excel.Equals(connectionType);
            }
            else if (IsDorriliaClosed)
            {
                return Data.ConnectionType.Dorrilia.Equals(connectionType);
            }
            else 
            {
                if (resolverType == Data.ResolverTypes.Ims && !CanConnectToImsResolver)
                    return false;
            }

            // EntraID authentication needs the Azure flag regardless of connection type.
            if (authType == Data.AuthenticationTypes.AzureEndpoint && !CanConnectToAzureEndpoint)
                return false;

            if (connectionType is Data.ConnectionType)
            {
                // Can connect to AS Cubes
                var ct = (Data.ConnectionType)connectionType;

                switch (ct)
                {
                    case Data.ConnectionType.AnalysisServices:
                    case Data.ConnectionType.AnalysisServicesCom:
                    case Data.ConnectionType.AnalysisServicesTabularVertipaq:
                    case Data.ConnectionType.AnalysisServicesTabularDirectQuery:
                    case Data.ConnectionType.AnalysisServicesSharepoint:
                    case Data.ConnectionType.Analysis8MD:
                    case Data.ConnectionType.Analysis2005:
                    case Data.ConnectionType.Analysis2005MD:
                    case Data.ConnectionType.Analysis2008:
                    case Data.ConnectionType.Analysis2008MD:
                    case Data.ConnectionType.Analysis2012:
                    case Data.ConnectionType.Analysis2012MD:
                    case Data.ConnectionType.Analysis2012MDM:
                    case Data.ConnectionType.Analysis2014:
                    case Data.ConnectionType.Analysis2014MD:
                    case Data.ConnectionType.Analysis2014MDM:
                    case Data.ConnectionType.Analysis2016:
                    case Data.ConnectionType.Analysis2016MD:
                    case Data.ConnectionType.Analysis2016MDM:
                    case Data.ConnectionType.AnalysisServicesAzure:
                        return CanConnectToAS;

                    case Data.ConnectionType.GenericXmla:
                    case Data.ConnectionType.GenericCom:
                    case Data.ConnectionType.GenericOdbo:
                        return CanConnectToGenericCube;

                    case Data.ConnectionType.IcCube:
                        return CanConnectToIcCube;

                    case Data.ConnectionType.PowerOlap:
                        return CanConnectToPO;

                    case Data.ConnectionType.SapHana:
                        return CanConnectToSapHana;

                    // The Excel connection type is governed by the TM1 flag.
                    case Data.ConnectionType.Excel: 
                        return CanConnectToTM1;

                    case Data.ConnectionType.Jedox:
                        return CanConnectToJedox;

                    case Data.ConnectionType.TalmeVio:
                        return CanConnectToTalmeVio;

                    case Data.ConnectionType.AdaptivArtiQ:
                        return CanConnectToAdaptivArtiQ;

                    case Data.ConnectionType.IM_Data:
                        // This type is allowed only for the internal product descriptors.
                        return IsInternal;

                    case Data.ConnectionType.Lordanor:
                        return CanConnectToLordanor;

                    case Data.ConnectionType.PivotTable:
                        return IsPivotviewBuilder;
                }
            }
            else if (connectionType is Data.RelationalConnectionType)
            {
                var ct = (Data.RelationalConnectionType)connectionType;

                // Only the TalmeVio relational type is restricted. Other relational types fall
                // through to true.
                if (ct == Data.RelationalConnectionType.TalmeVioDataProxy)
                {
                    // Test for Writeback relational connections
                    return CanConnectToTalmeVio;
                }
            }

            // Connection types not listed above, and relational types other than TalmeVio, are
            // allowed by default.
            return true;
        }
        #endregion
    }
}
