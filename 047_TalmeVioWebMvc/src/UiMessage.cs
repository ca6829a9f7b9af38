/*
 * Event data that pairs a severity level with a message for the UI. The constructor fixes both
 * values and they are exposed read-only, so handlers cannot change a raised message.
 */
using System;

namespace TalmeVio.Web.Mvc
{
    public class UIMessage: EventArgs
    {
        private LoggedException.ExceptionSeverity m_Severity;
        private string m_Message;

        public UIMessage(LoggedException.ExceptionSeverity Severity, string Message)
        {
            m_Severity = Severity;
            m_Message = Message;
        }

        public LoggedException.ExceptionSeverity Severity
        {
            get { return m_Severity; }
        }

        public string Message
        {
            get { return m_Message;}
        }
    }
}
