/*
 * Handles a server event posted for an open workbook. It reads the event name and the tab id from
 * the form and finds the workbook in OpenWorkbooks by that id. It then passes both, with a new
 * WebRenderer, to Dispatcher.DispatchEventToController. While the dispatch runs, the workbook's
 * controller has this page as its context, and a finally block clears that context whatever the
 * outcome.
 */
using System;

using TalmeVio.Web;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm {
    public class WorkbookMainDispatcher : IFramePage {
        /// <summary>
        /// Bundles the dispatch inputs for the controller. Beyond its base, it looks up each named
        /// string in the posted form of the owning page.
        /// </summary>
        private sealed class DispatcherParameters : TalmeVio.Web.Site.MvcShim.Controller.DispatcherParametersBase {
            private WorkbookMainDispatcher m_Page;
            public DispatcherParameters(IExtensionContext ExtensionContext, DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks,
                MvcWorkbook Report, IRenderer Renderer, TalmeVio.Data.DataEngine DataEngine, string ServerEvent, TalmeVio.Web.Security.UserData UserData,
                WorkbookMainDispatcher Page
            )
                : base(ExtensionContext, OpenWorkbooks, Report, Renderer, DataEngine, ServerEvent, UserData) {
                m_Page = Page;
            }
            protected override string FindString(string Name) {
                return m_Page.Request.Form[Name];
            }
        }

        protected void Page_Load(object sender, EventArgs e) {
            Response.Expires = -10000;//The reports are transient and may use up quite a bit of RAM.
            Response.CacheControl = "no-cache";

            string ServerEvent = Request.Form["ServerEvent"];
            string sSessionID = Request.Form["_TabID"];
            // _TabID must hold the GUID under which the workbook is kept in OpenWorkbooks.
            Guid guid = new Guid(sSessionID);
            MvcWorkbook rep = OpenWorkbooks[guid];

            //I don't know if we'll need to render yet but create the renderer anyway
            WebRenderer renderer = new WebRenderer(this);
            renderer.Book = rep.Book;

            SolreNix.WebForm.WorkbookMainDispatcher.DispatcherParameters Parameters = new WorkbookMainDispatcher.DispatcherParameters(
                this, OpenWorkbooks, rep, renderer, DataEngine, ServerEvent, UserData, this
            );

            try {
                AttachEventHandlers(rep);
                TalmeVio.Web.Site.MvcShim.Controller.Dispatcher.DispatchEventToController(Parameters);
            }
            catch (System.Threading.ThreadAbortException) { /*Not actually an error - no message*/ }
            catch (Exception ex) {
                new LoggedException(ex).LogException();
                WriteIFrameException(ex);
            }
            finally {
                // The context is cleared in finally, so the controller does not keep a reference
                // to this page after the request, even when the dispatch throws.
                DettachEventHandlers(rep);
            }
        }

        /// <summary>
        /// Attach this page as the context of the workbook's controller.
        /// </summary>
        private void AttachEventHandlers(MvcWorkbook rep) {
            if (rep != null && rep.Controller != null) {
                ((WebBookController)rep.Controller).Context = this;
            }
        }
        /// <summary>
        /// Mirrors AttachEventHandlers by setting the controller's context to null. A null workbook
        /// or controller is ignored, and the controller is cast to WebBookController as in the
        /// attach step.
        /// </summary>
        private void DettachEventHandlers(MvcWorkbook rep) {
            if (rep != null && rep.Controller != null) {
                ((WebBookController)rep.Controller).Context = null;
            }
        }
    }
}
