using DotNetBrowser;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Veracode.Attributes;
using TalmeVio.Web.Mvc;

namespace TalmeVio.Web.Mvc.View
{
	internal static class DotNetBrowserExtensions
	{
		/// <summary>
		/// Gets an image of the chart in the given browser from JS, waiting for an asynchronous result if needed.
		/// </summary>
		/// <param name="browser">The browser containing the chart.</param>
		/// <param name="factor">The size factor by which to increase the dimensions of the image.</param>
		/// <returns>The image.</returns>
		internal static Image GetImage(this DotNetBrowser.Browser browser, int factor)
		{
			// The JS side returns either a data URI string or the literal "async", meaning the
			// image is not ready yet and must be fetched from a second function.
			var jsValue = browser.ExecuteJavaScriptAndReturnValue("GetImageForPrinting(" + factor + ")");

			if (jsValue.IsString())
			{
				var html = jsValue.AsString().Value;

				if (html == "async")
				{
					// Yields the thread briefly between requests for the asynchronous result until
					// it holds a data URI, for at most ten seconds.
					var until = DateTime.UtcNow.AddSeconds(10);
					do
					{
						Thread.Sleep(1);
						jsValue = browser.ExecuteJavaScriptAndReturnValue("GetImageForPrintingAsync()");
					}
					while ((!jsValue.IsString() || !Regex.IsMatch(jsValue.AsString().Value, "data:image/(?<type>.+?),(?<data>.+)")) && DateTime.UtcNow < until);
					html = jsValue.AsString().Value;
				}

				// Only the part after the first comma of the data URI is decoded; a string with no
				// match yields an empty group and an empty stream, and Image.FromStream then
				// throws.
				using (var dataStream = new MemoryStream(Convert.FromBase64String(Regex.Match(html, "data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value)))
				{
					return Image.FromStream(dataStream);
				}
			}
			else
			{
				throw new Exception("GetImageForPrinting did not return a string.");
			}
		}

		/// <summary>
		/// Captured once at type load, before any SetChromiumDir call, so the fallback path always
		/// restores the original Chromium folder.
		/// </summary>
		private static string _defaultChromiumDir = BrowserPreferences.GetChromiumDir();

		/// <summary>
		/// Creates a new browser engine whose storage is in the given <paramref name="settingsRootPath"/>.
		/// </summary>
		/// <param name="settingsRootPath">The root folder in which the browser engine will be created. See <see cref="BrowserContextParams.StorageDirectory"/> for more info.</param>
		/// <param name="customChromiumDirectory">The path of the folder to look for Chromium in. See <see cref="BrowserPreferences.GetChromiumDir"/> and <see cref="BrowserPreferences.SetChromiumDir"/>.</param>
		/// <param name="crashDumpDirectory">The directory to write crash logs to.</param>
		/// <returns>The new engine.</returns>
		internal static DotNetBrowser.Browser CreateBrowserEngine(string settingsRootPath, string customChromiumDirectory, string crashDumpDirectory = null)
		{
			try
			{
				// First attempt honours the custom Chromium folder; if the engine cannot start
				// from it, the catch retries with the default folder.
				return CreateBrowserEngine(settingsRootPath, crashDumpDirectory, customChromiumDirectory, true);
			}
			catch (BrowserException) // Exception could be thrown if Chromium DLLs are not in the custom directory.
			{
				return CreateBrowserEngine(settingsRootPath, crashDumpDirectory, customChromiumDirectory, false);
			}
		}

		private static DotNetBrowser.Browser CreateBrowserEngine(string settingsRootPath, string crashDumpDirectory, string customChromiumDirectory, bool allowCustomChromiumDirectory)
		{
			// Clears leftover storage folders derived from the root, deleting only those that
			// resolve inside the root; a failed delete makes the condition false for that
			// candidate.
			settingsRootPath.GetNextUniqueOrdinal(maximumAttempts: 1000, conditionSatisfied: f =>
			{
				try
				{
					// This methods tries to remove extra artifact while respecting any restrictions run-time could impose on us
					if (Directory.Exists(f) && CheckPathIsInBase(settingsRootPath, f))
					{
						Directory.Delete(f, recursive: true);
					}
					return true;
				}
				catch { return false; }
			});
			// Chromium settings are process-wide static preferences, so they are set before the
			// factory creates the browser.
			BrowserPreferences.CrashDumpDir = crashDumpDirectory;
			var browserContext = new BrowserContext(new BrowserContextParams(settingsRootPath));

			// Allow use of custom DLL folder
			if (allowCustomChromiumDirectory && Directory.Exists(customChromiumDirectory))
			{
				BrowserPreferences.SetChromiumDir(customChromiumDirectory);
			}
			else
			{
				BrowserPreferences.SetChromiumDir(_defaultChromiumDir);
			}

			return BrowserFactory.Create(browserContext);
		}

		[FilePathCleanserAttribute("Mitigated by CheckPathIsInBase()")]
		private static bool CheckPathIsInBase(string basePath, string descendantPath)
		{
			basePath = NormalisePath(basePath);
			descendantPath = NormalisePath(descendantPath);

			// Both paths end with a single backslash, so "C:\a\" does not match a sibling such as
			// "C:\ab\".
			return descendantPath.StartsWith(basePath);
		}

		private static string NormalisePath(string path)
		{
			// new Uri requires an absolute path; a relative one throws UriFormatException.
			return System.IO.Path.GetFullPath(new Uri(path).LocalPath)
				.TrimEnd('\\')
				+ "\\";
		}
	}
}
