using System;
using System.Web;

using TalmeVio.Web.Core;

namespace TalmeVio.Web
{
	public static class Path
	{
		static private string m_AppDir;

		static public string AppDir
		{
			get
			{
				// Resolved on first use and then kept for the life of the process.
				return m_AppDir ?? (m_AppDir = HttpRuntime.AppDomainAppVirtualPath);
			}
		}

		public static string CombinePath(string s1)
		{
			return CombinePath(AppDir, s1);
		}

		/// <summary>
		/// Joins with exactly one slash: "/app/" + "/x" and "/app" + "x" both give "/app/x". Both
		/// strings must be non-empty, or indexing throws.
		/// </summary>
		public static string CombinePath(string s1, string s2)
		{
			bool s1Right = s1[s1.Length - 1] == '/';
			bool s2Left = s2[0] == '/';

			if (s1Right && s2Left)
				return s1 +s2.Substring(1);
			else if (s1Right || s2Left)
				return s1 + s2;
			else
				return s1 +'/' + s2;
		}

		/// <summary>
		/// Precedence is the configured ApplicationUrl, then the proxy-forwarded headers, then the
		/// request's own URL.
		/// </summary>
		public static string GetApplicationUrl(HttpRequest req)
		{
			if (!String.IsNullOrEmpty(AppSettings.ApplicationUrl))
				return AppSettings.ApplicationUrl;

			string forwardedUrl;
			if (TryGetForwardedUrlLordanor(req, out forwardedUrl))
				return forwardedUrl;

			string s = req.Url.Scheme + "://" + req.Url.Host;

			if (req.Url.Port != 80)
				s += ":" + req.Url.Port;

			// A root application path of "/" adds nothing.
			if (req.ApplicationPath != @"/")
				s += req.ApplicationPath;

			return s;
		}

        static bool TryGetForwardedUrlLordanor(HttpRequest req, out string forwardedUrl)
        {
            // Returns the relays of an incoming request
            // Will be inserted if using IIS ARR, HAProxy, any reverse proxy etc
            // Specified details are those added at the proxy
			if (AppSettings.Lordanor.IsLordanorHosted)
			{
				var protocol = req.Headers["X-Forwarded-Proto"];
				var host = req.Headers["X-Forwarded-Host"];

				// Both the protocol and host headers are required. With either missing, the
				// request URL is used.
				if (!protocol.IsNullOrEmpty() && !host.IsNullOrEmpty())
				{
					forwardedUrl = protocol + "://" + host;

					// In lordanor, app or server may live within model folder, so need
					// to inject this into application path
					string lordanorTier = AppSettings.ApplicationPath;
					if (!lordanorTier.IsNullOrEmpty())
						forwardedUrl = forwardedUrl + '/' + lordanorTier;

					return true;
				}
			}

            forwardedUrl = null;
			return false;
		}
	}
}
