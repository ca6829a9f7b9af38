using System;

namespace TalmeVio.Web.Site.WebControls
{
    /// <summary>
    /// Base of the pages that answer inside a hidden iframe (dispatchers, print): their errors go
    /// back as the frame's own content instead of the site's full error page.
    /// </summary>
    public class IFramePage : Page
    {
        /// <summary>
        /// Replaces whatever the frame had written with the error text. The caller has already
        /// logged the exception.
        /// </summary>
        protected void WriteIFrameException(Exception ex)
        {
            Response.Clear();
            ExceptionHandler.WriteHtmlError(ex as LoggedException ?? new LoggedException(ex), Response.Output);
        }
    }
}
