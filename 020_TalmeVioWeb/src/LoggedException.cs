/*
 * Wraps a caught exception so it can be numbered, logged once and shown as an HTML error popup.
 * Each instance takes the next value of a process-wide counter as its error number and gets its
 * logger from ServiceProvider at construction. Message, Source, HelpLink and StackTrace are read
 * from the wrapped exception. LogException writes either one nested entry, or a header followed by
 * a recursive walk of the inner chain. GetHtmlErrorMessage builds the popup around
 * GetHtmlErrorText, which shows either the details or only the reference number.
 */
using System;
using System.Web;

using TalmeVio.Logging;
using TalmeVio.Web.Core;

namespace TalmeVio.Web
{
	public class LoggedException : Exception
	{
		public enum ExceptionSeverity
		{
			Information = 1,
			Warning = 2,
			Critical = 3
		}
		/// <summary>
		/// Defaults to Critical and drives both LogLevel and the popup's text colour.
		/// </summary>
		public ExceptionSeverity Severity = ExceptionSeverity.Critical;

		private bool m_AlreadyLogged;
		/// <summary>
		/// A shared counter starting at 1: each constructor call takes its current value and
		/// increments it, so numbers follow creation order, not logging order.
		/// </summary>
		private static long lngStatErrorNumber = 1;
		private long ErrorNumber;
		private bool m_EncodeMessage;
		private TalmeVioLogger _logger;

		public TalmeVioLogger.LogEventLevel LogLevel
		{
			get
			{
				switch (Severity)
				{
					case ExceptionSeverity.Information:
						return TalmeVioLogger.LogEventLevel.Information;
					case ExceptionSeverity.Warning:
						return TalmeVioLogger.LogEventLevel.Warning;
					// Critical and any undefined severity value map to Error.
					default:
						return TalmeVioLogger.LogEventLevel.Error;
				}
			}
		}

		public static EventHandler<Exception> ExceptionLogged;

		/// <summary>
		/// A null ex throws at ex.Message before the base constructor runs.
		/// </summary>
		public LoggedException(Exception ex)
			: base(ex.Message, ex)
		{
			Init();
		}

		#region Members

		public override string HelpLink
		{
			get { return InnerException.HelpLink; }
		}

		public override string Message
		{
			get { return InnerException.Message; }
		}

		public override string Source
		{
			get { return InnerException.Source; }
		}

		public override string StackTrace
		{
			get { return InnerException.StackTrace; }
		}

		#endregion Members

		public bool EncodeMessage
		{
			get { return m_EncodeMessage; }
			set { m_EncodeMessage = value; }
		}

        private void Init()
        {
			ErrorNumber = lngStatErrorNumber;
            EncodeMessage = true;
            lngStatErrorNumber++;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

		private static void OnExceptionLogged(Exception ex)
		{
			// Copies the delegate to a local so a handler removed concurrently cannot null it
			// between the check and the call; handlers receive a null sender.
			EventHandler<Exception> ev = ExceptionLogged;
			if (ev != null)
				ev(null, ex);
		}

		public void LogException()
		{
			// Any failure while logging is swallowed, so calling LogException never propagates an
			// exception.
			try
			{
				// Once a write has succeeded, further calls do nothing. The flag is set only at
				// the end, so a write that throws leaves it false; a later call then retries and
				// raises ExceptionLogged again.
				if (m_AlreadyLogged)
					return;

				OnExceptionLogged(this);

				if (_logger.CanWriteNestedExceptions)
					_logger.Write(LogLevel, this, Message + " (no {ErrorNumber})", this.ErrorNumber);
				else
				{
					// Reverts the thread to the process identity for the fallback writes;
					// disposing the context at the end of the using block restores the thread's
					// previous identity.
					using (System.Security.Principal.WindowsIdentity.Impersonate(IntPtr.Zero))
					{
						_logger.Write(LogLevel, "Error occured, number {ErrorNumber}, severity {Severity}", this.ErrorNumber, this.Severity);
						// Starts the walk at the wrapped exception, at depth 0.
						LogException(InnerException, 0);
					}
				}
				m_AlreadyLogged = true;
			}
			catch
			{
			}
		}

		private void LogException(Exception ex, int depth)
		{
			if (ex == null)
				return;

			// Each exception in the chain is written once, at its depth, before its children are
			// visited.
			_logger.Write(LogLevel, ex, "Exception logged at depth {depth}", depth);

			AggregateException aggregateException = ex as AggregateException;
			if (aggregateException != null)
			{
				// Follows every member of InnerExceptions at depth + 1 instead of the single
				// InnerException.
				foreach (var e in aggregateException.InnerExceptions)
					LogException(e, depth + 1);
				return;
			}

			LoggedException loggedException = ex as LoggedException;
			if (loggedException != null)
			{
				// Don't log twice
				LogException(loggedException.InnerException, depth + 1);
				return;
			}

			LogException(ex.InnerException, depth + 1);
		}

        
        #region HTML Error Message
        public string GetHtmlErrorText()
        {
            // With ShowErrorMessages off, only "Error Ref" and the number padded to six digits are
            // shown; for example, 42 becomes "Error Ref 000042".
            if (AppSettings.ShowErrorMessages)
            {
                if (EncodeMessage)
                    return HttpUtility.HtmlEncode(this.Source + "\n\n" + Message).Replace("\n", "<br />");
                // With EncodeMessage off, the raw Message is returned and is later inserted into
                // the HTML as is.
                return Message;
            }

            return "Error Ref " + ErrorNumber.ToString("000000");
        }

        public string GetHtmlErrorMessage()
        {
            return GetHtmlErrorMessage(GetHtmlErrorText());
        }

        public string GetHtmlErrorMessage(string errorText)
        {
            // Requires HttpContext.Current; a null Request falls back to ".." as the base of the
            // image URL.
            var request = HttpContext.Current.Request;

            string tltpath = (request == null ? ".." : HttpUtility.HtmlEncode(Path.GetApplicationUrl(request)))+ "/Images/";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Pop up error window in middle of screen
            string tltImageName;      // name of logo image
            string tltImageColor;     // html for image and text, color attribute
            string tltLinkHref;       // (optional) click on image to open URL
            string tltLinkTarget;     // (optional) click on image to open URL

			// New style, using material design from Vue components
			string backArrow =
				"<svg data-v-41d95359=\"\" viewBox=\"0 0 24 24\" height=\"24px\" width=\"24px\""
				+ " xmlns=\"http://www.w3.org/2000/svg\" xmlnsXlink=\"http://www.w3.org/1999/xlink\""
				+ " style=\"vertical-align: middle;\">"
				+ "<path fill=\"white\" data-v-41d95359=\"\""
				+ " d=\"M 13 5.9296875 L 6.9296875 12 L 13 18.070312 L 14.5 16.570312 L 9.9296875 12 L 14.5 7.4296875 L 13 5.9296875 z\" >"
				+ "</path></svg>";

			// blue and darker red, respectively
			if (Severity == ExceptionSeverity.Information)
			{
				// Only Information severity takes this branch; Warning and Critical share the else
				// branch's colour.
				tltImageName = "logo_dorrilia.svg";
				tltImageColor = "#0099CC";
				tltLinkHref = null;
				tltLinkTarget = null;
			}
			else
			{
				tltImageName = "logo_dorrilia.svg";
				tltImageColor = "#990000";
				tltLinkHref = null;
				tltLinkTarget = null;
			}

			sb.Append("<table id=\"ErrorPopup\" width=\"349\" border=\"0\" align=\"center\" cellpadding=\"0\" cellspacing=\"0\" style=\"position:absolute;left:100px;top:50px;z-index:999\">");
			sb.Append("<tr class=\"background-ink\"><td height=\"36\" colspan=\"2\" style=\"border-radius: 20px 20px 0 0;\" ><div style=\"padding: 0 15px;\">The following error has occurred</div></td></tr>");
			sb.Append("<tr><td colspan=\"2\" height=\"300\" align=\"center\" valign=\"middle\" class=\"background-ink-6\" style=\"font-size:1em;font-family:Helvetica;font-weight:bold;color:");
			sb.Append(tltImageColor);
			sb.Append("\">");

			sb.AppendLine(); sb.AppendLine("<!-- Exception message -->");
			// errorText is appended without encoding, so escaping has to happen earlier, as
			// GetHtmlErrorText does when EncodeMessage is set.
			sb.Append(errorText);
			sb.AppendLine();

			sb.Append("</td></tr>");

			sb.Append("<tr class=\"background-ink\">");

			// The Back control calls history.back() in the browser rather than linking to a URL.
			sb.Append("<td style=\"border-bottom-left-radius: 20px;width:50%;\"><div onclick=\"history.back()\" style=\"cursor:pointer; margin-left: 10px;\">");
			sb.Append(backArrow + "Back</div>");
			sb.Append("</td>");

			sb.Append("<td style=\"border-bottom-right-radius: 20px;\">");
			if (!String.IsNullOrEmpty(tltLinkHref))
			{
				sb.Append("<a href=\"" + tltLinkHref + "\"");
				if (!String.IsNullOrEmpty(tltLinkTarget))
					sb.Append(" target=\"" + tltLinkTarget + "\"");
				sb.Append(">");
			}
			sb.Append("<img src=\"");
			// The logo URL is the application base computed at the start plus "/Images/" and the
			// chosen image name.
			sb.Append(tltpath + tltImageName);
			sb.Append("\" width=\"38\" height=\"38\" border=\"0\" style=\"float:right;margin-right:15px;\" />");
			if (!String.IsNullOrEmpty(tltLinkHref))
				sb.Append("</a>");

			sb.Append("</td>");
			sb.Append("</tr></table>");

			return sb.ToString();
		}
		#endregion
	}
}
