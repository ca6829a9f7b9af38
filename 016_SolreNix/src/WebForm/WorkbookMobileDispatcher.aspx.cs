/*
 * Handles one server event sent from the mobile workbook view. It finds the open workbook by the
 * tabid request value, gives it a WebRenderer bound to this page, and passes everything to
 * Dispatcher.DispatchEventToController. During dispatch the workbook's controller has this page as
 * its Context, and the finally block clears it again. Failures are logged and written back as an
 * IFrame exception.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.MvcShim;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Security;
using TalmeVio.Web.Mvc;
using TalmeVio.Extensions;

namespace SolreNix.WebForm
{
	/// <summary>
	/// Dispatches events from the WorkbookMobile
	/// </summary>
	public class WorkbookMobileDispatcher : IFramePage
	{	
		/// <summary>
		/// Lets the shared dispatcher read named values from this page's request through
		/// FindString. The Request indexer searches the query string, form, cookies and server
		/// variables.
		/// </summary>
		private class MobileDispatcherParameters : DispatcherParametersBase
		{
			private WorkbookMobileDispatcher m_Page;

			public MobileDispatcherParameters(IExtensionContext ExtensionContext, DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks, MvcWorkbook Report, IRenderer Renderer, DataEngine DataEngine, string ServerEvent, TalmeVio.Web.Security.UserData UserData, WorkbookMobileDispatcher Page) : base(ExtensionContext, OpenWorkbooks, Report, Renderer, DataEngine, ServerEvent, UserData)
			{
				m_Page = Page;
			}

			protected override string FindString(string Name)
			{
				return m_Page.Request[Name];
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			// A negative expiry together with no-cache stops the browser from reusing an earlier
			// event's response.
			Response.Expires = -10000;
			Response.CacheControl = "no-cache";

			string appServerEvent = Request["appserverevent"];

			String stab = Request["tabid"];
			// Guid parsing and the workbook lookup run before the try block, so their errors
			// bypass its logging and IFrame error output.
			Guid activeTabId = new Guid(stab);
			MvcWorkbook rep = OpenWorkbooks[activeTabId];

			WebRenderer Renderer = new WebRenderer(this);

			//We generate the html data from the new renderer.
			Renderer.Book = rep.Book;

			MobileDispatcherParameters parameters = new MobileDispatcherParameters(this, OpenWorkbooks, rep, Renderer, DataEngine, appServerEvent, UserData, this);

			try
			{	
				this.AttachEventHandlers(rep);				
				Dispatcher.DispatchEventToController(parameters);
			}
			catch (System.Threading.ThreadAbortException) {
				return;
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
				WriteIFrameException(ex);
			}
			finally
			{
				this.DettachEventHandlers(rep);
			}
		}

		/// <summary>
		/// Points the workbook's controller at this page for the dispatch. DettachEventHandlers
		/// undoes this in finally, so the controller keeps no reference to a finished page.
		/// </summary>
		private void AttachEventHandlers(MvcWorkbook rep)
		{
			if (rep != null)
			{
				if (rep.Controller != null)
				{
					(rep.Controller as WebBookController).Context = this;
				}
			}
		}

		private void DettachEventHandlers(MvcWorkbook rep)
		{
			if (rep != null)
			{
				if (rep.Controller != null)
				{
					(rep.Controller as WebBookController).Context = null;
				}
			}
		}

	}
}
