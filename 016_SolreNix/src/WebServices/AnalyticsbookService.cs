/*
 * Serves the browser client of an analytics workbook over WCF. A load call opens a book, wraps it
 * in a controller and MVC book, registers it in OpenAnalyticsbooks under the book's Guid, and
 * renders it. Later calls pass that Guid as TabID to find the book again. Each operation sets the
 * m_Analyticsbook and m_Renderer fields before the private Render overloads run, because those
 * overloads read the fields rather than parameters. Rendering returns four strings: option JSON,
 * sheet HTML, slicer HTML and script JSON. Other calls save the book, return it as Base64 inside
 * JSON, render task-pane controls, list menus or close the book.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.IO;

using Newtonsoft.Json;

using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebServices;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Controller;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.UserControl.AnalyticsControls;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Repository;
using static TalmeVio.Web.Path;
using Book = TalmeVio.Web.Mvc.Model.Analytics.Book;
using AnalyticsbookController = TalmeVio.Web.Mvc.Controller.AnalyticsbookController;

namespace SolreNix.WebServices
{
	[ServiceContract(Namespace="TalmeVio")]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class AnalyticsbookService : WcfWorkbookService
	{

		/// <summary>
		/// Set by each operation before rendering, either from a new load or from the
		/// OpenAnalyticsbooks lookup; Render and PrepareSpreadsheetView read it directly.
		/// </summary>
		private AnalyticsMvcBook m_Analyticsbook;
		/// <summary>
		/// Rebuilt on every request by CreateRenderer; after a fresh load the book is attached to
		/// it once LoadReport returns.
		/// </summary>
		private WebRendererAnalytics m_Renderer;

		protected override bool CheckLicense
		{
			get
			{
				return true;
			}
		}

		protected override string ReportPath
		{
			get
			{
				// Prefers the book's file path, falls back to its published name, and is null
				// while no book is set.
				return m_Analyticsbook?.Book?.FilePath ?? m_Analyticsbook?.Book?.PublicationInfo?.Name;
			}
		}

		[OperationContract]
		public string[] LoadAndRender(string ReportPath, int Dpi, float width, float height, string[] paramNames, string[] paramValues)
		{
			// Captured before loading so the finally block records the view's start and end time
			// whether the load succeeds or throws.
			DateTime startTime = DateTime.Now;
			try
			{
				using (base.BeginRequest())
				{
					m_Renderer = CreateRenderer(null);
					// CreateRenderer got null above because no book exists yet; the loaded book is
					// attached to the renderer on the next line.
					Book book = (Book)m_Renderer.LoadReport(ReportPath, this, false);

					m_Renderer.AnalyticsBook = book;

					AnalyticsbookController controller = new AnalyticsbookController(base.DataEngine, book);

					m_Analyticsbook = new AnalyticsMvcBook(controller);
					// The book's Guid becomes the TabID that the reload, update, save and close
					// operations use to find this book again.
					OpenAnalyticsbooks.Add(book.Guid, m_Analyticsbook);
					m_CurrentCulture = book.Workbook.CurrentCulture;

					return Render( true, new SizeF(width, height) );
				}
			}
			catch (Exception e)
			{
				Exception newE;
				string[] reconnect;
				// HandleException yields either a reconnect response, which goes back to the
				// client as the result, or an exception to throw.
				HandleException(e, out newE, out reconnect);
				if (reconnect != null)
				{
					return reconnect;
				}
				
				throw (newE);
			}
			finally
			{
				new Repository().OnReportView(ReportPath, startTime, DateTime.Now, "");
			}
		}

		[OperationContract]
		public string[] ReloadAndRender(Guid TabID, string ReportPath, float width, float height)
		{
			try
			{
				using (base.BeginRequest())
				{
					// An unknown TabID, for example one already passed to CloseReport, returns the
					// session-expired response instead of rendering.
					if (!OpenAnalyticsbooks.TryGetValue(TabID, out m_Analyticsbook))
					{
						return ReportSessionExpiredEx(TabID, ReportPath);
					}

					m_CurrentCulture = m_Analyticsbook.Book.Workbook.CurrentCulture;

					m_Renderer = CreateRenderer(m_Analyticsbook);
					return Render( true, new SizeF(width, height) );
				}
			}
			catch (Exception e)
			{
				Exception newE;
				string[] reconnect;
				HandleException(e, out newE, out reconnect);
				if (reconnect != null)
				{
					return reconnect;
				}
				
				throw (newE);
			}
		}

		[OperationContract]
		public string[] UpdateAndRender(Guid TabID, string ReportPath, float width, float height, string ServerEvent, string[] Names, string[] Values)
		{
			try
			{
				using (base.BeginRequest())
				{
					if (!OpenAnalyticsbooks.TryGetValue(TabID, out m_Analyticsbook))
					{
						return ReportSessionExpiredEx(TabID, ReportPath);
					}

					m_CurrentCulture = m_Analyticsbook.Book.Workbook.CurrentCulture;

					m_Renderer = CreateRenderer(m_Analyticsbook);
					// The dispatch runs inside Render after the active sheet name has been read,
					// so Render can tell whether the event switched sheets.
					return Render( () =>	{
											bool success;
											AnalyticsDispatcher.DispatchEventToController(new DispatcherParameters(m_Analyticsbook, base.DataEngine, ServerEvent, Names, Values), out success);
											return success;
										}
								 , new SizeF(width, height) );
				}
			}
			catch (Exception e)
			{
				Exception newE;
				string[] reconnect;
				HandleException(e, out newE, out reconnect);
				if (reconnect != null)
				{
					return reconnect;
				}
				
				throw (newE);
			}
		}

		/// <summary>
		/// Attaches an already open book to a new renderer; null leaves the book unset for the load
		/// path.
		/// </summary>
		private WebRendererAnalytics CreateRenderer(AnalyticsMvcBook analyBook)
		{
			WebRendererAnalytics renderer = new WebRendererAnalytics(this);
			if (analyBook != null)
			{
				renderer.AnalyticsBook = analyBook.Book;
			}
			return renderer;
		}

		/// <summary>
		/// Exposes the client's parallel Names and Values arrays to the dispatcher as named string
		/// parameters.
		/// </summary>
		class DispatcherParameters : AnalyticsDispatcherParameterBase
		{
			string[] _Names;
			string[] _Values;

			public DispatcherParameters(AnalyticsMvcBook analyticsbook, TalmeVio.Data.DataEngine dataEngine, string serverEvent, string[] names, string[] values)
				: base(analyticsbook, dataEngine, serverEvent)
			{
				_Names = names;
				_Values = values;
			}

			/// <summary>
			/// Linear scan that returns the value at the first matching name, or null if there is
			/// none. Names must not be null and Values must be at least as long. With Names
			/// {"a","b"} and Values {"1","2"}, FindString("b") returns "2".
			/// </summary>
			public override string FindString(string Name)
			{
				for (int i=0; i<_Names.Length; i++)
				{
					if (_Names[i] == Name)
					{
						return _Values[i];
					}
				}
				return null;
			}

			protected override IEnumerable<string> GetAllParameterNames()
			{
				return _Names;
			}
		}

		/// <summary>
		/// Slicers are sent again when the update reports success or changes the active sheet. With
		/// "Sales" active before and "Costs" after, writeSlicers is true even if success is false.
		/// A null update renders without slicers.
		/// </summary>
		private string[] Render(Func<bool> update, SizeF sheetSize)
		{
			m_Analyticsbook.Book.ViewSize = sheetSize;
			
			string activeSheet = m_Analyticsbook.Book.ActiveSheet.Name;
			bool needToRecalc = false;
			if ( update != null )
			{
				needToRecalc = update();
			}

			bool writeSlicers = ( activeSheet != m_Analyticsbook.Book.ActiveSheet.Name ) | needToRecalc;

			return this.Render(writeSlicers, sheetSize);
		}

		/// <summary>
		/// Returns option JSON, sheet HTML, slicer HTML and serialized script in that fixed order;
		/// slicer HTML is empty when writeSlicers is false.
		/// </summary>
		private string[] Render(bool writeSlicers, SizeF sheetSize)
		{
			m_Analyticsbook.Book.ViewSize = sheetSize;

			AnalyticsView spreadView = PrepareSpreadsheetView(m_Renderer, m_Analyticsbook, writeSlicers);
			string html;
			dynamic script;
			spreadView.RenderParts(true, out html, out script);
			
			string slicerHTML;
			if (writeSlicers == true)
			{
				SlicerView slicerView = new SlicerView();
				slicerView.Book = m_Analyticsbook.Book;
				slicerView.RenderParts(out slicerHTML);
			}
			else
			{
				slicerHTML = "";
			}

			// bool.ToString gives "True" or "False"; lowering it makes a valid JSON literal such
			// as {"writeSlicers":true}.
			string option = "{\"writeSlicers\":" + writeSlicers.ToString().ToLower() + "}";

			return new string[] { option, html, slicerHTML, JsonConvert.SerializeObject(script) };
		}

		private AnalyticsView PrepareSpreadsheetView(IRenderer renderer, AnalyticsMvcBook book, bool writeSlicers)
		{
			AnalyticsView spreadView = new AnalyticsView();

			spreadView.ID = "ReportDiv";
			spreadView.SetLangID(LangID);

			book.Book.WebBook.WindowInfo.MicrochartRenderDpi = null;

			spreadView.MvcBook = book;
			spreadView.BaseUrl = ApplicationUrl;
			spreadView.WriteSlicers = writeSlicers;

			// Floating objects are resized before the sheet names of the active sheet's controls
			// are collected.
			m_Analyticsbook.Controller.ResizeFloatingObjects(book.Book.ActiveSheet);

			// Add all controls in activesheet to subsheet
			HashSet<string> subsheets = new HashSet<string>();
			// The HashSet keeps one entry per sheet name, so several controls on one subsheet pass
			// that sheet to PrepareReport only once.
			foreach (IGuidObject control in book.Book.ActiveSheet.Layout.Controls)
			{
				subsheets.Add( Book.GetSheetName(control) );
			}
			renderer.PrepareReport(subsheets);

			return spreadView;
		}

		/// <summary>
		/// Copies name, description, publisher and the current time into the book's publication
		/// info. It then uploads the XML-serialized book to SharePoint when embedded is
		/// "SharePoint", or otherwise adds it to the repository. An unknown TabID returns silently
		/// without saving.
		/// </summary>
		[OperationContract]
		public void SaveToRepository(Guid TabID, string path, string name, string description, string embedded)
		{
			try
			{
				using (base.BeginRequest())
				{
					if (!OpenAnalyticsbooks.TryGetValue(TabID, out m_Analyticsbook))
					{
						return;
					}

					m_CurrentCulture = m_Analyticsbook.Book.Workbook.CurrentCulture;

					m_Analyticsbook.Book.PublicationInfo.Name = name;
					m_Analyticsbook.Book.PublicationInfo.Description = description;
					m_Analyticsbook.Book.PublicationInfo.PublishedBy = base.UserData.DisplayName;
					m_Analyticsbook.Book.PublicationInfo.DatePublished = DateTime.Now;

					if (embedded == "SharePoint")
					{
						// A path ending in the book extension, compared case-insensitively, is cut
						// back to its folder, so "/Reports/Q1.xl3abz" becomes "/Reports"; such a
						// path must contain '/'.
						if (System.Web.VirtualPathUtility.GetExtension(path).ToLower() == ".xl3abz" )
						{
							path = path.Substring(0, path.LastIndexOf('/'));
						}

						byte[] content = TalmeVio.Xml.Serialization.SerialisableObject.GetXmlBytes(m_Analyticsbook.Book);

						SharepointController spController = new SharepointController(Server.MapPath(CombinePath("/temp")));

						spController.UploadAnalyticsbook(TalmeVio.Web.Core.AppSettings.SharePointServerUrl, name, path, content, description);
					}
					else
					{
						if ( VirtualPathUtility.GetExtension(path).ToLower() == ".xl3ab" )
						{
							path = path.Substring(0, path.LastIndexOf('/'));
						}

						TalmeVio.Web.Repository.Repository repository = new TalmeVio.Web.Repository.Repository();
						repository.AddAnalyticsbook(path, m_Analyticsbook.Book);
					}
				}
			}
			catch (Exception e)
			{
				Exception newE;
				string[] reconnect;
				HandleException(e, out newE, out reconnect);
				if (reconnect != null)
				{
					// This method returns nothing, so a reconnect outcome rethrows the original
					// exception with its stack trace.
					throw;
				}
				
				throw (newE);
			}
		}

		/// <summary>
		/// Renders four task-pane user controls bound to the deserialised connection. bookidx
		/// suffixes every control ID, so bookidx 2 gives "ab_conntree2", "ab_memtree2",
		/// "ab_treectrls2" and "ab_smcctrls2".
		/// </summary>
		[OperationContract]
		public string[] GetTaskPaneControls(string connstr, int bookidx)
		{
			try
			{
				using (base.BeginRequest())
				{
					Connection conn = connstr.Deserialise(this, UserPasswords);

					string connCtrl = GetUserControl( "ConnectionObjectBrowser.ascx", "ab_conntree" + bookidx.ToString(), ctrl =>
					{
						( (SolreNix.UserControl.ConnectionObjectBrowser) ctrl					   ).Connection = conn;
					});

					string memtreeCtrl = GetUserControl( "MemberTree.ascx", "ab_memtree" + bookidx.ToString(), ctrl =>
					{
						( (SolreNix.UserControl.MemberTree) ctrl							 ).Connection = conn;
					});

					string treectrlsCtrl = GetUserControl( "MultipleMemberPickerDropDown.ascx", "ab_treectrls" + bookidx.ToString(), ctrl =>
					{
						SolreNix.UserControl.MultipleMemberPickerDropDown treeCtrl = (SolreNix.UserControl.MultipleMemberPickerDropDown) ctrl;

						treeCtrl.MemberPickers.Add(new SolreNix.UserControl.MultipleMemberPickerDropDown.MemberPicker(GetString("Size")));
						treeCtrl.MemberPickers.Add(new SolreNix.UserControl.MultipleMemberPickerDropDown.MemberPicker(GetString("Colour")));

						treeCtrl.Connection = conn;
					});

					string smctrlsCtrl = GetUserControl( "MultipleMemberPickerDropDown.ascx", "ab_smcctrls" + bookidx.ToString(), ctrl =>
					{
						SolreNix.UserControl.MultipleMemberPickerDropDown smcCtrl = (SolreNix.UserControl.MultipleMemberPickerDropDown) ctrl;

						smcCtrl.MemberPickers.Add(new SolreNix.UserControl.MultipleMemberPickerDropDown.MemberPicker(GetString("yaxis")));
						smcCtrl.MemberPickers.Add(new SolreNix.UserControl.MultipleMemberPickerDropDown.MemberPicker(GetString("xaxis")));
						smcCtrl.MemberPickers.Add(new SolreNix.UserControl.MultipleMemberPickerDropDown.MemberPicker(GetString("size")));

						smcCtrl.Connection = conn;
					});

					// These HTML items are used by the client to build the taskpanel.
					connCtrl = connCtrl + "<div id=\"ab_conntree" + bookidx.ToString() + "_ctrl\"><a href=\"#\" /><a href=\"#\" /><a href=\"#\" /></div>";

					return new string[] { connCtrl, memtreeCtrl, treectrlsCtrl, smctrlsCtrl };
				}
			}
			catch (Exception e)
			{
				Exception newE;
				string[] reconnect;
				HandleException(e, out newE, out reconnect);
				if (reconnect != null)
				{
					return reconnect;
				}
				
				throw (newE);
			}
		}

		/// <summary>
		/// Loads the .ascx from ~/UserControl/ into a new page and lets initCtrl configure it
		/// before it joins the page. Server.Execute then renders the page into a string. With
		/// preserveForm false, the executed page does not see the current request's QueryString and
		/// Form collections.
		/// </summary>
		private string GetUserControl(string controlName, string id, Action<System.Web.UI.UserControl> initCtrl)
		{
			TalmeVio.Web.Site.WebControls.Page userControlPage = new TalmeVio.Web.Site.WebControls.Page();
			string connCtlSource = "~/UserControl/" + controlName;
			System.Web.UI.UserControl connCtrl = (System.Web.UI.UserControl) userControlPage.LoadControl( connCtlSource );
			connCtrl.ID = id;

			initCtrl(connCtrl);

			userControlPage.Controls.Add(connCtrl);

			StringWriter renderedViewWriter = new StringWriter();
			Context.Server.Execute(userControlPage, renderedViewWriter, false);

			return renderedViewWriter.GetStringBuilder().ToString();
		}	
		
		[OperationContract]
		public string GetMenus()
		{
			using (base.BeginRequest())
			{
				List<Menu> menus = AnalyticsbookMenu.GetMenus();
				return WriteMenus(menus);
			}
		}

		/// <summary>
		/// Removing the key makes later calls with this Guid get the session-expired response.
		/// </summary>
		[OperationContract]
		public void CloseReport(Guid guid)
		{
			using (base.BeginRequest())
			{
				OpenAnalyticsbooks.Remove(guid);
			}
		}

		/// <summary>
		/// Handles only the Analyticsbook format; any other format throws NotImplementedException.
		/// The result is JSON with name, path and a files object that maps the format's extension
		/// to the Base64 file bytes.
		/// </summary>
		[OperationContract]
		public string SaveToByteArray(Guid TabID, string format, string name, string description, string path) 
		{
			if (!OpenAnalyticsbooks.TryGetValue(TabID, out m_Analyticsbook))
			{
				return ReportSessionExpired(TabID, null);
			}

			FileFormats format2 = FileFormat.GetFileFormat(format);

			Dictionary<string, byte[]> converted = new Dictionary<string, byte[]>();

			if (format2 == FileFormats.Analyticsbook)
			{
				m_Analyticsbook.Book.PublicationInfo.Name = name;
				m_Analyticsbook.Book.PublicationInfo.Description = description;
				m_Analyticsbook.Book.PublicationInfo.PublishedBy = base.UserData.DisplayName;
					m_Analyticsbook.Book.PublicationInfo.DatePublished = DateTime.Now;

				byte[] content = TalmeVio.Xml.Serialization.SerialisableObject.GetXmlBytes(m_Analyticsbook.Book);

				SharepointController spController = new SharepointController(HttpContext.Current.Server.MapPath( CombinePath("/temp") ));

				byte[] file = spController.CreateAnalyticsbook(TalmeVio.Web.Core.AppSettings.SharePointServerUrl, name, path, content, description);

				converted.Add( FileFormat.GetFileExtension(FileFormats.Analyticsbook), file );
			}
			else
			{
				throw new NotImplementedException("Unknown format " + format);
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			sb.Append("\"name\":" + name.EscapeString(true));
			sb.Append(",\"path\":" + path.EscapeString(true));
			sb.Append(",\"files\":{");
			// Empty before the first entry and "," afterwards, so entries are separated with no
			// trailing comma.
			string comma = "";
			foreach (KeyValuePair<string, byte[]> keyValue in converted)
			{
				sb.Append(comma + "\"" + keyValue.Key + "\":\"" + Convert.ToBase64String(keyValue.Value) + "\"");
				comma = ",";
			}
			sb.Append("}");
			sb.Append("}");

			return sb.ToString();
		}

	}
}
