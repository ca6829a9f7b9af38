/*
 * Handles a server event posted for an open analytic workbook. The form fields ServerEvent and
 * _TabID pick the event and the workbook. DispatcherParameters wraps them with the data engine and
 * this page, and AnalyticsDispatcher routes the event to a controller. Other exceptions are logged
 * and written back into the frame, a ThreadAbortException is caught without action, and the
 * finally block runs either way.
 */
namespace SolreNix.WebForm
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI;
    using TalmeVio;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Client;
    using TalmeVio.Web;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.MvcShim.Controller;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Dispatcher for Analytic Workbooks
    /// </summary>
    public partial class AnalyticsbookMainDispatcher : IFramePage
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            string strServerEvent = Request.Form["ServerEvent"];
            // Throws if _TabID is missing or not a GUID, before the try block, so that failure is
            // not logged or written here.
            Guid tabid = new Guid(Request.Form["_TabID"]);
            // Indexing the copied dictionary throws KeyNotFoundException when the tab is not open;
            // this also happens outside the try block.
            AnalyticsMvcBook rep = new Dictionary<Guid, AnalyticsMvcBook>(OpenAnalyticsbooks)[tabid];
            DispatcherParameters dp = new DispatcherParameters(rep, DataEngine, strServerEvent, this);
            try
            {
                AttachEventHandlers(rep);

                bool handled;
                AnalyticsDispatcher.DispatchEventToController(dp, this, out handled);
                // The return still runs the finally block, so DettachEventHandlers follows every
                // dispatch.
                return;
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                WriteIFrameException(ex);
            }
            finally
            {
                DettachEventHandlers(rep);
            }
        }

        private void AttachEventHandlers(AnalyticsMvcBook rep)
        {
        }

        private void DettachEventHandlers(AnalyticsMvcBook rep)
        {
        }

        private class DispatcherParameters : AnalyticsDispatcherParameterBase
        {
            private AnalyticsbookMainDispatcher m_Page;

            public DispatcherParameters(AnalyticsMvcBook Report, DataEngine DataEngine, string ServerEvent, AnalyticsbookMainDispatcher Page)
                : base(Report, DataEngine, ServerEvent)
            {
                m_Page = Page;
            }

            public override string FindString(string Name)
            {
                // Parameter values come straight from the posted form; a name that wasn't posted
                // gives null.
                return m_Page.Request.Form[Name];
            }

            protected override IEnumerable<string> GetAllParameterNames()
            {
                // Every posted form key is offered as a parameter name, including ServerEvent and
                // _TabID.
                foreach (string key in m_Page.Request.Form.Keys)
                {
                    yield return key;
                }
            }
        }
    }
}
