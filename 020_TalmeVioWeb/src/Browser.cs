/*
 * Classifies the requesting browser with extension methods on HttpBrowserCapabilities. Each check
 * uses the parsed Browser name and MajorVersion, or a case-sensitive substring test on a raw
 * capability string. The IE version tests, data-URL support and mobile detection build on IsIE,
 * IsIE7 and UserAgentContains, so they share those results. Two mobile checks also read request
 * values from HttpContext.Current, so they need a live request.
 */
using System;
using System.Web;

namespace TalmeVio.Web
{
	public static class Browser
	{
		public enum RenderModes
		{
			Standards,
			Quirks,
			NoToolbar,
			PrintableNoCanvas
		}

		#region Utility Functions
		// Utility function to know if the user agent contains a specific string
		private static bool UserAgentContains(this HttpBrowserCapabilities browser, string str)
		{
			// Reads the capability stored under the empty key. A missing entry gives null, which
			// makes every substring check false, just as an empty string does.
			var ua = (string)browser.Capabilities[""];

			// Contains is ordinal and case-sensitive, so "trident" would not match "Trident".
			return !String.IsNullOrEmpty(ua) && ua.Contains(str);
		}
		#endregion

		#region IE
		public static bool IsIE(this HttpBrowserCapabilities browser)
		{
			return browser.Browser == "IE";
		}

		public static bool IsInternetExplorer(this HttpBrowserCapabilities browser)
		{
			return browser.Browser == "InternetExplorer";
		}

	    public static bool SupportsDataUrls(this HttpBrowserCapabilities browser)
	    {
            // Example: IE reporting version 7 with "Trident" gives true through compatibility
            // mode; IE 6 gives false; any browser not named "IE" gives true.
            return !browser.IsIE() || browser.MajorVersion > 7 || browser.IsIE8InCompatibilityMode();
	    }

        public static bool WriteCellHeightSelectors(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE() && browser.MajorVersion <= 7;
        }

		public static bool IsIE6(this HttpBrowserCapabilities browser)
		{
			return browser.IsIE() && browser.MajorVersion <= 6;
		}

        public static bool IsIE7(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE() && browser.MajorVersion == 7;
        }

        public static bool IsIE8OrAbove(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE() && browser.MajorVersion >= 8;
        }

        public static bool IsIE8OrBelow(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE() && browser.MajorVersion <= 8;
        }

        public static bool IsIE9OrAbove(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE() && browser.MajorVersion >= 9;
        }

        public static bool IsIE8InCompatibilityMode(this HttpBrowserCapabilities browser)
        {
            // An IE reporting major version 7 whose string still contains "Trident" counts as IE 8
            // or later in compatibility mode; IsRealIE7 is the rest of IE 7.
            return browser.IsIE7() && browser.UserAgentContains("Trident");
        }

        public static bool IsRealIE7(this HttpBrowserCapabilities browser)
        {
            return browser.IsIE7() && !browser.IsIE8InCompatibilityMode();
        }

		public static bool IsIE11OrAbove(this HttpBrowserCapabilities browser)
		{
			// && binds tighter than ||, so any of three cases makes this true: "IE" with version
			// 11 or more, the name "InternetExplorer" at any version, or a browser not named "IE"
			// whose string contains "Trident".
			return browser.IsIE() && browser.MajorVersion >= 11 || browser.IsInternetExplorer() || (!browser.IsIE() && browser.UserAgentContains("Trident"));
		}

		public static bool IsIEAnyVersion(this HttpBrowserCapabilities browser)
		{
			// IsIE11OrAbove already covers the other name and Trident cases, so this is true for
			// either IE name or any Trident-bearing string.
			return browser.IsIE() || browser.IsIE11OrAbove();
		}
		#endregion

		#region Other Browsers
		public static bool IsEdge(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("Edge");
		}

		public static bool IsChrome(this HttpBrowserCapabilities browser)
		{
			// Returns false whenever "Edge" also appears. These substring checks are not
			// exclusive, so one string can satisfy IsChrome and IsWebKit together.
			return browser.UserAgentContains("Chrome") && !browser.IsEdge();
		}

		public static bool IsWebKit(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("WebKit");
		}

		public static bool IsFirefox(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("Firefox");
		}

		public static bool IsGecko(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("Gecko");
		}

		public static bool IsOpera(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("Opera");
		}
		#endregion

		#region Mobile Devices
		public static bool IsiPhone(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("iPhone");
		}

		public static bool IsiPad(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("iPad");
		}

		public static bool IsiPod(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("iPod");
		}

		public static bool IsiThing(this HttpBrowserCapabilities browser)
		{
			return browser.IsiPhone() || browser.IsiPad() || browser.IsiPod();
		}

		public static bool IsAndroid(this HttpBrowserCapabilities browser)
		{
			return browser.UserAgentContains("Android");
		}

		public static bool IsWindowsMobile(this HttpBrowserCapabilities browser)
		{
			// A request value "metro" exactly equal to "true" (case-sensitive) also makes this
			// true; HttpContext.Current must be non-null or this throws.
			return browser.UserAgentContains("IEMobile") || browser.UserAgentContains("Windows Phone") || HttpContext.Current.Request["metro"] == "true";
		}

		public static bool IsV9App(this HttpBrowserCapabilities browser)
		{
			// Ignores the browser argument and depends only on the request value "v9app" being
			// exactly "true".
			return HttpContext.Current.Request["v9app"] == "true";
		}
		#endregion

		public static bool IsMobileDevice(this HttpBrowserCapabilities browser)
		{
			// Evaluates left to right and stops early, so the request-value checks run only when
			// the substring checks fail.
			return browser.IsiThing() || browser.IsAndroid() || browser.IsWindowsMobile() || browser.IsV9App();
		}

		public static bool UseHighDpiImages(this HttpBrowserCapabilities browser)
		{
			return browser.IsMobileDevice();
		}
	}
}
