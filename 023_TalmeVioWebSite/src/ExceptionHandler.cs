/*
 * Logs an exception and writes an HTML error to a response or writer, letting every installed
 * extension change the message or ask for a redirect first. LogAndWriteError wraps a plain
 * exception in LoggedException, logs it, then calls WriteHtmlError, which gets extension overrides
 * from ResolveException. GetErrorText runs the same resolution but returns text instead of writing
 * markup.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Security;
using System.Web;
using System.Web.UI;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.ViewModel;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.Extensions;

namespace TalmeVio.Web.Site
{
	public static class ExceptionHandler
	{
		public static void LogAndWriteError(Exception ex, HttpResponse response)
		{
			// An exception that is already a LoggedException is reused rather than wrapped a
			// second time.
			LoggedException logged = ex as LoggedException ?? new LoggedException(ex);
			logged.LogException();

			WriteHtmlError(logged, response.Output);
		}

		public static void LogAndWriteError(Exception ex, HtmlTextWriter writer)
		{
			LoggedException logged = ex as LoggedException ?? new LoggedException(ex);
			logged.LogException();

			WriteHtmlError(logged, writer);
		}

		public static void WriteHtmlError(LoggedException ex, TextWriter response)
		{
			ExceptionThrownEventArgs e = ResolveException(ex);
			if (string.IsNullOrEmpty(e.Message))
				response.Write(ex.GetHtmlErrorMessage());
			else
				response.Write(ex.GetHtmlErrorMessage(e.Message));

			// A non-empty Redirect appends a script that moves the browser; the URL goes through
			// EscapeString before it is placed in the script.
			if (!string.IsNullOrEmpty(e.Redirect))
				response.Write("<script>window.location.href = " + e.Redirect.EscapeString(true) + ";</script>");
		}

		public static string GetErrorText(LoggedException ex)
		{
			ExceptionThrownEventArgs e = ResolveException(ex);
			return GetErrorText(ex, e);
		}

		public static string GetErrorText(LoggedException ex, ExceptionThrownEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				return e.Message;

			return ex.GetHtmlErrorText();
		}

		public static ExceptionThrownEventArgs ResolveException(LoggedException ex)
		{
			// Extensions see the inner exception, not the LoggedException. Each extension in turn
			// gets the same args object, so a later one can overwrite the Message or Redirect an
			// earlier one set.
			ExceptionThrownEventArgs e = new ExceptionThrownEventArgs(ex.InnerException);
			foreach (Tuple<TalmeVio.Extensions.IExtensionFactory, Guid> extension in AssemblyLoader.InstalledExtensions)
			{
				extension.Item1.ExceptionThrown(e);
			}

			return e;
		}
	}
}
