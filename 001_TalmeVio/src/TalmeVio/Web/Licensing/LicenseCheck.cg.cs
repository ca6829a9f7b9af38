using System;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Timers;
using Microsoft.Win32;
using System.Security.Cryptography;
using TalmeVio.Web.Licensing.WebLicenseService;
using System.ServiceModel;

namespace TalmeVio.Web.Licensing
{
	/// <summary>
	/// Validates the loaded license.
	/// Updates itself from the TalmeVio license server if possible.
	/// </summary>
	public static class LicenseCheck
	{
		/// <summary>
		/// Application-state key holding the count of sessions that took a concurrent-user slot.
		/// </summary>
		private const string c_CONCURENT_USERS_CACHE_KEY = "TalmeVio.Web.Licensing.LicenseCheck.ConcurrentUsers";
		/// <summary>
		/// Session key whose boolean value records whether this session took a slot when it
		/// started.
		/// </summary>
		private const string c_CURRENT_SESSION_BLOCKED = "TalmeVio.Web.Licensing.LicenseCheck.SessionCountsToLicenseCount";

		/// <summary>
		/// Loads the specified license
		/// </summary>
		public static void LoadLicense(string strFile)
		{
			LicenseEngine.Instance.Load(strFile);
			// Resets the cached user limit so the next read comes from the newly loaded license.
			ClearCaches();
		}

		/// <summary>
		/// Gets the message to show the user
		/// </summary>
		public static string ClientMessage
		{
			get
			{
				// Days is truncated, so 59.9 days left counts as 59. The warning shows once fewer
				// than ClientMsgDays days remain, which is 60 when the license lacks the key.
				TimeSpan Diff = ExpireDate - DateTime.Now;
				if (IsSubscription && Diff.Days < int.Parse(GetData("ClientMsgDays", "60")))
				{ return "This Subscription License will expire soon.<br>Speak to your TalmeVio Account Manager."; }

				return null;
			}
		}

        static (HttpBindingBase binding, EndpointAddress address) GetBindingAndAddress( string url)
        {
            var httpbind = new System.ServiceModel.BasicHttpsBinding();
            var addr = new System.ServiceModel.EndpointAddress("https://" + url);

            return (httpbind, addr);
        }


		/// <summary>
		/// Gets a string describing what it's like getting a license
		/// </summary>
		public static string Message { get; private set; }

		/// <summary>
		/// Updates the license
		/// </summary>
		public static void UpdateLicense(string licensefile)
		{
			Message = "";

			try
			{
				// Only the licence server that the LicenseServerUrl setting names is asked.
				string server = System.Configuration.ConfigurationManager.AppSettings["LicenseServerUrl"];
				if (string.IsNullOrEmpty(server))
				{
					Message = "No licence server is configured (LicenseServerUrl).";
					return;
				}
				var (binding, endpointat) = GetBindingAndAddress(server);
				using (WebLicenseService.WebServiceClient proxy = new WebLicenseService.WebServiceClient(binding, endpointat))
				{
					// Calls that take longer than 30 seconds to send fail and end up in the catch
					// block below.
					proxy.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 0, 30);

					LicenseResult res;

					string value;
					byte[] data;
					// The version sent is always empty. The user is the Windows identity of the
					// process, not of the web user.
					LicensingRequest.PrepareRequest(GetMachineID(), "", System.Security.Principal.WindowsIdentity.GetCurrent().Name, out value, out data);

					res = proxy.GetDataV3(data, value);

					// A server text message wins over license data, so a response carrying both
					// installs nothing.
					if (!string.IsNullOrEmpty(res.StringValue))
					{
						Message = res.StringValue;
					}
					else if (!string.IsNullOrEmpty(res.Data))
					{
						byte[] buf = Convert.FromBase64String(res.Data);
						// The payload is loaded before it is written, so bytes the engine rejects
						// throw here and the existing license file stays as it was.
						LicenseEngine.Instance.LoadFromByteArray(buf);
						ClearCaches();
						File.WriteAllBytes(licensefile, buf);
					}
					else
					{
						Message = "Unknown success response received";
					}
				}
			}
			catch (Exception e)
			{
				try
				{
					// Each failure overwrites the log, which holds only the most recent error.
					// Logging errors are swallowed so the user message is still set.
					File.WriteAllText(@"c:\temp\errlog.txt", e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine);
					if (e.InnerException != null)
					{
						File.AppendAllText(@"c:\temp\errlog.txt", e.InnerException.Message + Environment.NewLine + e.InnerException.StackTrace + Environment.NewLine);
					}
				}
				catch
				{
				}

				Message = "An error has occured while connecting to the Web Licensing System";
			}
		}

		private static string GetData(string Name, string DefValue)
		{
			if (LicenseEngine.Instance.GetLicense().GetInfoByKey().ContainsKey(Name))
			{
				return LicenseEngine.Instance.GetLicense().GetInfoByKey()[Name].ToString();
			}
			else
			{
				return DefValue;
			}
		}

		/// <summary>
		/// If true this is a subscription license
		/// </summary>
		public static bool IsSubscription
		{
			get { return (GetData("License.Type", "False") == "True"); }
		}

		/// <summary>
		/// If it is a subscription license, this is the subscription expiry date
		/// </summary>
		public static string SubscriptionEndDate
		{
			get
			{
				return GetData("Expiry.Date", "");
			}
		}

		/// <summary>
		/// When the license expires
		/// </summary>
		public static DateTime ExpireDate
		{
			get
			{
				string s = GetData("Expiry.Date", "");
				if (s.Length > 0)
				{
					string year, month;
					// Reads fixed positions: year from chars 0-3, month from 5-6, day from 8-9, so
					// a value shorter than 10 characters throws. Any part that does not parse
					// falls back to today's year, month or day.
					year = s.Substring(0, 4);
					month = s.Substring(5, 2);
					string day = s.Substring(8, 2);

					DateTime now = DateTime.Now;

					int iyear = now.Year;
					if (!int.TryParse(year, out iyear))
					{
						iyear = now.Year;
					}

					int imonth = now.Month;
					if (!int.TryParse(month, out imonth))
					{
						imonth = now.Month;
					}

					int iday = now.Day;
					if (!int.TryParse(day, out iday))
					{
						iday = now.Day;
					}

					return new DateTime(iyear, imonth, iday);
				}
				else
				{
					// With no expiry date the license never expires.
					return DateTime.MaxValue;
				}
			}
		}

        /// <summary>
        /// True if the license is valid
        /// </summary>
        public static bool IsValid
		{
			get
			{
				if (LicenseEngine.Instance.GetLicense().GetLoadedLicense() == LicenseStatus.Licensed.Trial ||
					LicenseEngine.Instance.GetLicense().GetLoadedLicense() == LicenseStatus.Licensed.Commercial)
				{
					// A license without a concurrent-user entry is never valid, whatever its type.
					if (GetData("Users.Concurrent", "") != "")
					{
						// The expiry date carries no time, so validity ends at local midnight at
						// the start of that day.
						return (DateTime.Now < ExpireDate);
					}
				}

				return false;
			}
		}

		/// <summary>
		/// True if it's legal to use maps
		/// </summary>
		public static bool CanMap
		{
			get
			{
				return (!string.IsNullOrEmpty(LicenseCheck.MapType));
			}
		}

		/// <summary>
		/// MBox General API Key
		/// </summary>
		public static string MapGeneralAPIKey
		{
			get
			{
				return GetData("BuildMapKeyGeneral", "");
			}
		}

		/// <summary>
		/// MBox Geocoding API Key
		/// </summary>
		public static string MapGeocodingAPIKey
		{
			get
			{
				return GetData("BuildMapKeyGeocoding", "");
			}
		}


		/// <summary>
		/// Gets the type of the map
		/// </summary>
		public static string MapType
		{
			get
			{
				return GetData("BuildMapTypeMB", "");
			}
		}

		/// <summary>
		/// True if it's legal to connect to OLAP cubes
		/// </summary>
		public static bool CanConnectToCubes
		{
			get { return (GetData("CanConnectToCubes", "True") == "True"); }
		}

		/// <summary>
		/// True if it's a named user license
		/// </summary>
		public static bool IsNamedUser
		{
			get { return (GetData("IsNamedUser", "False") == "True"); }
		}

		/// <summary>
		/// True if it's ok to use the scheduler
		/// </summary>
		public static bool HasScheduling
		{
			get { return (GetData("CanUseScheduling", "False") == "True"); }
		}


		/// <summary>
		/// True if it's ok to use iApp
		/// </summary>
		public static bool HasiApp
		{
			get { return (GetData("CanUseiApp", "False") == "True"); }
		}

		/// <summary>
		/// True if it's ok to analytics
		/// </summary>
		public static bool HasAnalytics
		{
			// iApp rights imply analytics rights.
			get { return (GetData("CanUseAnalytics", "False") == "True" || HasiApp); }
		}


		/// <summary>
		/// True if it's ok to use forms authentication providers
		/// </summary>
		public static bool HasAuthProviders
		{
			get { return (GetData("CanUseFormsAuthentication", "False") == "True"); }
		}


		/// <summary>
		/// Gets the name of the company that the license is for
		/// </summary>
		public static string Company
		{
			get { return GetData("Owner.Company", ""); }
		}

		// Returns true if the current session counts towards the concurrent user limit.
		private static bool IsBlockedSession(HttpSessionState Session)
		{
			// A session with no flag, such as one started before SessionStart ran, counts as not
			// holding a slot.
			return (Session[c_CURRENT_SESSION_BLOCKED] != null && (bool)Session[c_CURRENT_SESSION_BLOCKED]);
		}


        /// <summary>
        /// Checks if request is allowed based on the current UI Server license
        /// </summary>
        public static RequestValidResult IsRequestValid(HttpApplicationState Application, HttpSessionState Session)
		{
			// The user-limit check runs before the license check, so a session without a slot gets
			// TooManUsers even when the license is invalid.
			if (!IsBlockedSession(Session))
			{
				return RequestValidResult.TooManyUsers;
			}

			if (!IsValid)
			{
				return RequestValidResult.InvalidLicense;
			}

			return RequestValidResult.Valid;
		}

		/// <summary>
		/// Adjusts the cached number of sessions accordingly and checks if session is allowed.
		/// </summary>
		public static void SessionStart(HttpApplicationState Application, HttpSessionState Session)
		{
			// Decided once per session. With a limit of 5 and 5 slots taken, this session gets
			// false and never adds to or removes from the count.
			Session[c_CURRENT_SESSION_BLOCKED] = (GetConcurrentUsers(Application) < MaxConcurrentUsers);
			if (IsBlockedSession(Session))
			{
				// A missing count starts at 0, so the first session stores 1.
				UpdateApplicationValue<int>(Application, c_CONCURENT_USERS_CACHE_KEY, 0, i => i + 1);
			}
		}

		/// <summary>
		/// Addjusts the cached number of sessions accordingly
		/// </summary>
		public static void SessionEnd(HttpApplicationState Application, HttpSessionState Session)
		{
			if (IsBlockedSession(Session))
			{
				// Decrement.
				UpdateApplicationValue<int>(Application, c_CONCURENT_USERS_CACHE_KEY, 1, i => i - 1);
			}
		}

		private static readonly Object ApplicationLock = new Object();

		private static void UpdateApplicationValue<T>(HttpApplicationState Cache, string Key, T DefaultValue, Func<T, T> Action)
		{
			// The static lock serialises callers inside this class. Application.Lock also excludes
			// other code that uses the application lock. The finally block always releases it.
			lock (ApplicationLock)
			{
				try
				{
					Cache.Lock();

					object value = Cache[Key];
					T cValue = value == null ? DefaultValue : (T)value;
					cValue = Action(cValue);

					Cache[Key] = cValue;
				}
				finally
				{
					Cache.UnLock();
				}
			}
		}


		/// <summary>
		/// Looks in the cache to see how many concurrent users there are
		/// </summary>
		public static int GetConcurrentUsers(HttpApplicationState Application)
		{
			// Read without taking the lock, so the value may lag a concurrent update.
			object val = Application[c_CONCURENT_USERS_CACHE_KEY];
			int ret = 0;
			if (val != null)
			{
				ret = (int)val;
			}

			return ret;
		}

		private static int _MaxConcurrentUsers = -1;
		/// <summary>
		/// Returns the maximum concurrent users based on the licence in memory
		/// </summary>
		public static int MaxConcurrentUsers
		{
			get
			{
				// -1 means not yet read. ClearCaches sets it back after each license load.
				if (_MaxConcurrentUsers == -1)
				{
					_MaxConcurrentUsers = Convert.ToInt32(GetData("Users.Concurrent", "True"));
				}
				return _MaxConcurrentUsers;
			}
		}

		private static void ClearCaches()
		{
			_MaxConcurrentUsers = -1;
		}

		/// <summary>
		/// MacHash value
		/// </summary>
		public static string GetMachineID()
		{
			return MachineInfo.MachineIdentity.GetMachineHash(true, true, false, true, true, false);
		}
    }
}
