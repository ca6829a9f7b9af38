// Stand-in for DotNetBrowser, the Chromium browser engine, which no registry serves. No Chromium engine is here:
// creating a browser throws BrowserException, as DotNetBrowser does when Chromium cannot be started, and there are no
// Chromium binaries to extract.
using System;

namespace DotNetBrowser
{
	public class BrowserException : Exception
	{
		public BrowserException(string message) : base(message) { }
	}

	public class LoggerProvider
	{
		public static LoggerProvider Instance { get; } = new LoggerProvider();
		public bool LoggingEnabled { get; set; }
		public bool FileLoggingEnabled { get; set; }
		public string OutputFile { get; set; }
		public string ChromiumLogFile { get; set; }
	}

	public static class ChromiumBinaries
	{
		public static void ExtractToDirectory(string directory)
		{
			throw new BrowserException("No Chromium binaries are shipped with this stand-in.");
		}
	}

	public static class BrowserPreferences
	{
		private static string _chromiumDir = "";
		public static string CrashDumpDir { get; set; }
		public static string GetChromiumDir() { return _chromiumDir; }
		public static void SetChromiumDir(string directory) { _chromiumDir = directory; }
	}

	public class BrowserContextParams
	{
		public BrowserContextParams(string storageDirectory) { StorageDirectory = storageDirectory; }
		public string StorageDirectory { get; }
	}

	public class BrowserContext
	{
		public BrowserContext(BrowserContextParams parameters) { Parameters = parameters; }
		public BrowserContextParams Parameters { get; }
	}

	public class FinishLoadingEventArgs : EventArgs { }

	public delegate void FinishLoadingFrameHandler(object sender, FinishLoadingEventArgs e);

	public class JSString
	{
		public string Value { get; internal set; }
	}

	public class JSValue
	{
		/// <summary>
		/// IsString is fixed at false and AsString at null here, whereas DotNetBrowser reports the
		/// actual type and value of the result.
		/// </summary>
		public bool IsString() { return false; }
		public JSString AsString() { return null; }
	}

	public abstract class Browser : IDisposable
	{
		/// <summary>
		/// Never raised here, since no browser can be created.
		/// </summary>
		public event FinishLoadingFrameHandler FinishLoadingFrameEvent;
		public abstract void LoadHTML(string html);
		public abstract JSValue ExecuteJavaScriptAndReturnValue(string javaScript);
		public virtual void Dispose() { }
	}

	public static class BrowserFactory
	{
		public static Browser Create(BrowserContext context)
		{
			throw new BrowserException("The Chromium engine cannot be started: it is not available here.");
		}
	}
}
