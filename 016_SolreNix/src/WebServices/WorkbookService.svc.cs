/*
 * Serves a browser client's workbook reports over WCF: it loads a report, collects any credentials
 * its data connections need, forwards user events, and returns rendered HTML, CSS and JSON. Each
 * open report is stored in OpenWorkbooks under its tab Guid. Most operations first look the report
 * up from a TabID or from an XML ClientStatus string, and stop or return a session-expired result
 * when it is missing. For the length of one request, the fields m_Workbook and m_Renderer hold
 * that workbook and a new renderer. Renderer events are attached before rendering, so connections
 * that need a password or sign-in are collected into the m_*NeedingPasswords and
 * m_AuthenticationRequests lists, and the events are detached again in finally blocks. While any
 * of those lists has entries, RenderWithCss returns a credentials prompt script instead of HTML,
 * and the client answers through one of the Update* operations, which render the same open
 * workbook again.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Data;
using System.Data.Services;
using System.Xml;
using System.Web;
using System.Globalization;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.Services.Common;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using System.Net;
using TalmeVio;
using TalmeVio.Core;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Repository;
using TalmeVio.View;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using ParameterCollection = TalmeVio.Web.Mvc.Model.ParameterCollection;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using Workbook = TalmeVio.Model.Workbook;
using System.ServiceModel.Activation;
using System.ServiceModel;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebServices;
using System.Runtime.Caching;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Web.Site.Data;
using TalmeVio.Identity;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Extensions;
using System.Net.Http;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Web.Licensing;
using TalmeVio.Logging;
using Serilog.Context;
using System.Web.Hosting;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Tuple = System.Tuple;
using ActiveDirectoryAuthentication = TalmeVio.Web.Site.Data.ActiveDirectoryAuthentication;
using PowerBIController = TalmeVio.Web.Mvc.Controller.PowerBIController;

namespace SolreNix.WebServices
{
	/// <summary>
	/// The private helpers read m_Workbook and m_Renderer instead of taking them as arguments, so
	/// every operation must assign those fields before it calls a helper that renders, prepares or
	/// logs.
	/// </summary>
	[ServiceContract(Namespace="TalmeVio")]
	[AspNetCompatibilityRequirements(RequirementsMode=AspNetCompatibilityRequirementsMode.Allowed)]
	public class WorkbookService : WcfWorkbookService
	{
		/// <summary>
		/// The client's view state is sent as one XML div element. Each field is an attribute of
		/// that element. Operations fill the object by assigning the client's clientStatus string
		/// to Xml.
		/// </summary>
		public class ClientStatus : SerialisableObject
		{
			/// <summary>
			/// Key into OpenWorkbooks. Guid.Empty is never written, and an empty attribute reads
			/// back as Guid.Empty.
			/// </summary>
			internal Guid TabID;
			/// <summary>
			/// Path used to load the report, to name it in logs and timers, and to record usage.
			/// </summary>
			internal string ReportPath;
			/// <summary>
			/// The report path, followed by '&amp;' and name=value pairs. UpdateAndRender uses it
			/// to rebuild the workbook when the tab is no longer open.
			/// </summary>
			internal string ReportPathWithParameters;
			/// <summary>
			/// Selects which parts WorkbookPartRenderer produces. If the renderparts attribute is
			/// absent, it stays 0 after reading.
			/// </summary>
			internal WorkbookPartRenderer.WorkbookParts Parts;
			/// <summary>
			/// Client area in pixels. AdjustRenderArea subtracts the slicer pane from it, and
			/// CreateDashboardView takes a 2-pixel border and any scrollbar allowance off it.
			/// </summary>
			internal int Width;
			internal int Height;
			internal bool ContainerHasSize;
			/// <summary>
			/// Guid.Empty means no viewport popup is open. Otherwise RenderWithoutCss and
			/// ViewportPopup render the viewport with this trigger Guid.
			/// </summary>
			internal Guid ViewportPopupID;

			/// <summary>
			/// Only non-default values are written, except renderparts and containerhassize, which
			/// are always present. Reading the output back gives the same field values, apart from
			/// Parts 0, which comes back as 3.
			/// </summary>
			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("div");
				if (TabID != Guid.Empty)
					writer.WriteAttributeString("tabid", TabID.ToString());
				if (!ReportPath.IsNullOrEmpty())
					writer.WriteAttributeString("path", ReportPath);
				if (!ReportPathWithParameters.IsNullOrEmpty())
					writer.WriteAttributeString("pathwithparams", ReportPathWithParameters);
				// A Parts value of 0 is sent as 3. A status that never had Parts set therefore
				// asks for parts value 3 on its next round trip.
				writer.WriteAttributeString("renderparts", ((Parts == 0) ? 3 : ((int)Parts)).ToString());
				if (ViewportPopupID != Guid.Empty)
					writer.WriteAttributeString("viewportpopupguid", ViewportPopupID.ToString());
				if (Width > 0)
					writer.WriteAttributeString("width", Width.ToString(CultureInfo.InvariantCulture));
				if (Height > 0)
					writer.WriteAttributeString("height", Height.ToString(CultureInfo.InvariantCulture));

				// Written lower case ("true" or "false"). bool.Parse in ReadXml accepts either
				// case.
				writer.WriteAttributeString("containerhassize", ContainerHasSize.ToString(CultureInfo.InvariantCulture).ToLower());
				writer.WriteEndElement();
			}

			/// <summary>
			/// Accepts only a div or DIV element. Unknown attributes are ignored. A malformed Guid
			/// or integer throws a FormatException, which the calling operation's exception
			/// handling turns into its error result.
			/// </summary>
			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "div" && reader.LocalName != "DIV")
					throw new Exception("Unexpected Node");

				// Captured before moving onto the attributes, because IsEmptyElement reports false
				// while the reader sits on an attribute node.
				bool isempty = reader.IsEmptyElement;
				while (reader.MoveToNextAttribute())
					switch (reader.Name)
					{
						case "tabid":
							// An empty tabid is allowed and means Guid.Empty. viewportpopupguid
							// has no such allowance and must be a valid Guid when present.
							TabID = string.IsNullOrEmpty(reader.Value) ? Guid.Empty : new Guid(reader.Value);
							break;
						case "path":
							ReportPath = reader.Value;
							break;
						case "pathwithparams":
							ReportPathWithParameters = reader.Value;
							break;
						case "renderparts":
							Parts = (WorkbookPartRenderer.WorkbookParts) int.Parse(reader.Value);
							break;
						case "viewportpopupguid":
							ViewportPopupID = new Guid(reader.Value);
							break;
						case "width":
							Width = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;
						case "height":
							Height = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;
						case "containerhassize":
							ContainerHasSize = bool.Parse(reader.Value);
							break;
					}

				// On return, the reader must be past this element. For a self-closing div, one
				// Read is enough. Otherwise child nodes are skipped until the closing div tag, and
				// a final Read steps over it.
				if (isempty)
					reader.Read();
				else
				{
					reader.Read();
					while (reader.LocalName != "div" && reader.LocalName != "DIV")
						reader.Skip();
					reader.Read();
				}
			}
		}

		/// <summary>
		/// The workbook for the current request. It is taken from OpenWorkbooks, or built inside
		/// LoadWorkbook's ApplyParameters handler.
		/// </summary>
		private MvcWorkbook m_Workbook;
		/// <summary>
		/// Created fresh by each operation that renders, and bound to m_Workbook.Book. The renderer
		/// events are subscribed on this instance.
		/// </summary>
		private IRenderer m_Renderer;
		/// <summary>
		/// Filled by the renderer event handlers while passwords are checked. The list is created
		/// on the first request, so null means no connection asked. Entries are not de-duplicated
		/// when added.
		/// </summary>
		private List<Connection> m_ConnectionsNeedingPasswords;
		private List<QueryTableConnection> m_DBConnectionsNeedingPasswords;
		private List<RelationalConnection> m_SqlConnectionsNeedingPasswords;
		/// <summary>
		/// Pairs the object that needs authentication with its request. GetConnectionRequiredScript
		/// sends only the first pair to the client.
		/// </summary>
		private List<(object, AuthenticationRequest)> m_AuthenticationRequests;
		/// <summary>
		/// UI messages raised by the controller during UpdateAndRender. AttachWorkbookUpdateEvents
		/// replaces the list, and RenderParts receives it.
		/// </summary>
		List<TalmeVio.Web.Mvc.UIMessage> _messages;
		/// <summary>
		/// Returns JSON telling the client how to run an action button's process. It contains
		/// confirm settings and the process parameters after they are matched with the button's
		/// configured parameters. sender is parsed as an integer index into the sheet's Buttons,
		/// and an empty sheetName means the active sheet.
		/// </summary>
		[OperationContract]
		public 	string GetExecutableScriptParameters(Guid TabID, string sheetName, string sender)
		{
			try
			{
				using (BeginRequest())
				{
					// TryGetValue assigns m_Workbook directly. An unknown tab returns the
					// session-expired reply without touching the sheet.
					if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
						return ReportSessionExpired(TabID, null);
					// No renderer is passed because this operation reads metadata and renders
					// nothing.
					using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, null, this))
					{
						var sheet = sheetName.IsNullOrEmpty() ? m_Workbook.Book.ActiveWebSheet : m_Workbook.Book.WebSheets[sheetName];
						var struckButton = sheet.Buttons[int.Parse(sender)];
						var conn = struckButton.TM1ActionButton.GetConnection(m_Workbook.Book);
						var script = struckButton.TM1ActionButton.TiAction.ProcessName;
						List<Dictionary<string, string>> scriptParameters = DataEngine.GetExecutableScriptParameters(conn, script);

						var parameters = struckButton.TM1ActionButton.TiAction.Parameters;
						var matchedparms = m_Workbook.Controller.MatchAndApplyScriptParameters(scriptParameters, parameters);

						// promptParameters is always false here. parameters is a JSON array with
						// one object per matched parameter dictionary.
						return Newtonsoft.Json.JsonConvert.SerializeObject(new JObject(new JProperty("promptConfirm", struckButton.TM1ActionButton.TiAction.ShowConfirmMessage), new JProperty("confirmMessage", struckButton.TM1ActionButton.TiAction.ConfirmMessage), new JProperty("promptParameters", false), new JProperty("parameters", matchedparms.Select((Dictionary<string, string> p) =>
						{
							return JObject.FromObject(p);
						}))));
					}
				}
			}
			catch (Exception e)
			{
				// HandleException may replace the exception and supply a web result. When it does,
				// this string operation answers with the literal "EXCEPTION" rather than with that
				// result. Otherwise the possibly replaced exception is thrown.
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		/// <summary>
		/// Returns a JSON array of execution information, one entry per item, in the same order.
		/// Each item is "sheet", "type" and "info" joined by the control character U+0001. For
		/// example, an empty sheet, type BUTTON and info 2 reads Buttons[2] on the active sheet.
		/// </summary>
		[OperationContract]
		public string GetExecutableScriptsStatus(Guid TabID, string[] items)
		{
			try
			{
				using (BeginRequest())
				{
					if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
						return ReportSessionExpired(TabID, null);
					List<TalmeVio.Model.DataModel.ExecutionInformation> execInfos = new List<TalmeVio.Model.DataModel.ExecutionInformation>();

					for (int i = 0; i < items.Length; i++)
					{
						// Convert.ToChar(1) is U+0001, the field separator. An item with fewer
						// than three fields throws IndexOutOfRangeException.
						var item = items[i].Split(Convert.ToChar(1));
						var sheetName = item[0];
						var worksheet = sheetName.IsNullOrEmpty() ? m_Workbook.Book.ActiveWebSheet : m_Workbook.Book.WebSheets[sheetName];
						// BUTTON takes info as a button index. LINK takes info as two
						// comma-separated integers passed to TryGetLink, for example "3,4".
						var type = item[1];
						var otherinfo = item[2];

						TalmeVio.Model.DataModel.ExecutionInformation execInfo = null;

						switch (type)
						{
							case "BUTTON":
								execInfo = worksheet.Buttons[int.Parse(otherinfo)].ExecutionInfo;
								break;
							case "LINK":
								var link = otherinfo.Split(',');
								m_Workbook.Book.QueryClient.TryGetLink(worksheet.Name, int.Parse(link[0]), int.Parse(link[1]), out TalmeVio.Model.SpreadsheetFunctions.Link xlink);
								execInfo=xlink.ExecutionInfo;
								break;
						}
						
						// An unrecognised type adds null, so the positions in the returned array
						// still match the items array.
						execInfos.Add(execInfo);
					}
					return Newtonsoft.Json.JsonConvert.SerializeObject(execInfos);
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

        /// <summary>
        /// Overrides the base class to report true for every request to this service.
        /// </summary>
        protected override bool CheckLicense
        {
			get { return true; }
        }

        /// <summary>
        /// Uses the first value that is not null among the book's ReportPath, FilePath and
        /// publication name. Returns null when no workbook is loaded.
        /// </summary>
        protected override string ReportPath
		{
			get
            {
				return m_Workbook?.Book?.ReportPath ?? m_Workbook?.Book?.FilePath ?? m_Workbook?.Book?.PublicationInfo?.Name;
			}
		}

		/// <summary>
		/// Loads the report named in the client status, applies request and aspect parameters, and
		/// renders it through RenderWithCss. The result has five strings, or two when a credentials
		/// prompt is needed. Usage is recorded in the finally block even when loading fails.
		/// </summary>
		[OperationContract]
		public string[] LoadAndRender(string clientStatus, int renderMode, int Dpi, string[] ParameterNames, object?[]?[]? ParameterValues)
		{
			// Taken before anything else, so the usage record covers the whole request, including
			// a failed load.
			DateTime requestDateTime = DateTime.Now;
			WorkbookService.ClientStatus	WSClientStatus	= null;

			try
			{
				// Created outside BeginRequest so that the finally block can still see the status
				// and record usage.
				WSClientStatus = new WorkbookService.ClientStatus();
				WSClientStatus.Xml		= clientStatus;

				using (BeginRequest())
				{
					using (var loadTimer = _logger.InformationTimer($"LoadAndRender for {{ReportPath}}", WSClientStatus.ReportPath).WithCallerName(nameof(LoadAndRender)))
					{
						try
						{
							// Runs from inside LoadWorkbook, when the renderer raises
							// ApplyParameters, after m_Workbook exists. Request names go in first,
							// and an aspect parameter is added only if its name is not already
							// present. For example, request Region=[North] with aspect
							// Region=[South] and Product=[A] gives Region=[North], Product=[A].
							Action <ParameterCollection> applyParameters = (otherparms) =>
							{
								//Parameters may be supplied both on the Query Sting and in each aspect. 
								//Parameters supplied on the Query String are effective throughout the entire worksheet
								//so they can be passed to the next worksheet or view via the Global Parameter placeholders.

								//The intent is to apply the aspect-specific parameters first, then the Query string parameters.
								//In order to do this, we merge the aspect and Query String sets of parameters.
								List<string> mergedparams = new List<string>();
								List<object?[]> mergedvalues = new List<object?[]>();
								mergedparams.AddRange(ParameterNames);
								mergedvalues.AddRange(ParameterValues);
								//Default or other aspect Parameters
								if (otherparms != null)
									foreach (var p in otherparms)
										if (!mergedparams.Contains(p.Name))
										{
											mergedparams.Add(p.Name);
											// Each aspect parameter's Values is cast to object[]
											// and copied, so the merged list holds its own array.
											mergedvalues.Add(((object[])p.Values).ToArray());
										}
								ApplyParameters(m_Workbook, mergedparams, mergedvalues, true);
							};

							// Passes no Guid, so the book's own Guid becomes the OpenWorkbooks
							// key.
							LoadWorkbook(WSClientStatus.ReportPath, renderMode, Dpi, null, applyParameters);

							using (AddBookLogging(_requestTimer, loadTimer))
							{
								//When an external source requests authentication, that is done via a different control
								//So we don't want to do anything but prime the renderer with encrypted authentication data
								if (m_AuthenticationRequests?.Any(x => x.Item1 is ExternalSource) != true)
								{
									AttachRendererEvents();
									// Events are attached first, so each connection reported here
									// lands in the m_*NeedingPasswords lists before
									// ConnectionPasswordsRequired is checked.
									m_Renderer.UpdatePasswords();
									// A preview image is generated only for a Dorrilia file that
									// has no preview.png support file, and only while Dorrilia
									// embedding is off. Any failure is swallowed so the report
									// still renders.
									if (!AppSettings.EnableDorriliaEmbedding && FileFormat.GetFileFormat(WSClientStatus.ReportPath) == FileFormats.Dorrilia &&
										!m_Workbook.Book.SupportFiles.ContainsKey("preview.png"))
									{
										try
										{
											m_Renderer.GeneratePreviewImage(WSClientStatus.ReportPath, this);
										}
										catch { }
									}
									// Must run before RenderWithCss, because the renderer sizes
									// the report from the reduced Width or Height.
									AdjustRenderArea(WSClientStatus);
								}
								return RenderWithCss(WSClientStatus);
							}
						} 
						catch (Exception ex)
						{
							// Lets the request-level handler see the error first. The rethrow then
							// reaches the outer catch, which turns it into the web result.
							HandleExceptionInRequest(ex, nameof(LoadAndRender));
							throw;
						}
					}

				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
			finally
			{
				// Detaches the events from the same renderer they were attached to. The book stays
				// in OpenWorkbooks after this request, so the renderer must not keep calling this
				// instance's handlers.
				if (m_Renderer != null)
					DetatchRendererEvents();
				
				// log usage details
				var repo = new TalmeVio.Web.Repository.Repository(); 
				string activeSheet = "";
				// The active sheet name is recorded with the view, or "" when no workbook or sheet
				// is loaded.
				if (m_Workbook != null && m_Workbook.Book != null && m_Workbook.Book.ActiveWorksheet != null)
				{
					activeSheet = m_Workbook.Book.ActiveWorksheet.Name;
				}
                // Usage is logged whenever the status object was created, including when loading
                // failed.
                if (WSClientStatus != null) 
					repo.OnReportView(WSClientStatus.ReportPath, requestDateTime, DateTime.Now, activeSheet);
			}
		}

		/// <summary>
		/// Shrinks the client area by the docked slicer pane. A pane on the left or right reduces
		/// Width, and any other dock reduces Height. For example, Width 1000 with a pane 200 pixels
		/// wide docked left leaves 800.
		/// </summary>
		private void AdjustRenderArea(ClientStatus cs)
		{
			if (m_Renderer.Book.DimensionSlicers.Count > 0)
			{
				var wsvsc = (m_Renderer.Book.DimensionSlicers as TalmeVio.Web.Mvc.Model.WorkbookDimensionSlicerCollection);
				// The slicer collection gets the book's DPI before its size is read, so the
				// measurement matches the book's resolution.
				wsvsc.SetDpi((float)m_Renderer.Book.WindowInfo.Dpi);
				var slicerPaneSize = wsvsc.SizeWithoutAdornments;
				var dockPosition = m_Renderer.Book.DimensionSlicers.DockPosition;

				if (dockPosition == DockPositions.Left || dockPosition == DockPositions.Right)
				{
					// The pane size is in points, while the client status holds pixels, so it is
					// converted before subtracting.
					cs.Width -= (int)m_Renderer.Book.WindowInfo.PointToPixel(slicerPaneSize.Width);
				}
				else
				{
					cs.Height -= (int)m_Renderer.Book.WindowInfo.PointToPixel(slicerPaneSize.Height);
				}
			}
		}

		/// <summary>
		/// Builds the path, name and, when present, tenant properties. It stamps them on every
		/// timer that is not null and pushes them onto the logger. The returned scope removes them
		/// again, so callers wrap rendering in using. m_Renderer.Book must already be set.
		/// </summary>
		private IDisposable AddBookLogging(params TalmeVio.ITimer[] timers)
		{
			List<(string, object)> props = new List<(string, object)> {
			("Workbook-Path", m_Renderer.Book.FilePath),
			("Workbook-Name", m_Renderer.Book.PublicationInfo.Name)
			};

			if (m_Renderer.Book?.Tenant != null)
            {
				props.Add(("Customer-Tenant", m_Renderer.Book.Tenant));
            }
			
			foreach (var tmr in timers)
			{
				tmr?.SetProperties(props.ToArray());
			}

			return _logger.PushProperties(false, props.ToArray());
		}

		/// <summary>
		/// Pushes the database logon user names of the book's connections as log properties for the
		/// using scope. Returns null when there is no book or no names; a using statement on null
		/// does nothing.
		/// </summary>
		private IDisposable AddConnectionLogging()
		{
			if (m_Renderer.Book != null)
			{
				// PiiSalt, when configured, replaces the session ID as the identifier passed to
				// GetLoggedOnUserNames.
				var id = AppSettings.PiiSalt ?? Session.SessionID;

				var dbConnService = new LoggingController(DataEngine, m_Renderer.Book);

				var dbLogonUserNames = (from tup in dbConnService.GetLoggedOnUserNames(id)
										select (tup.Item1, (object)tup.Item2)).ToArray();

				if (dbLogonUserNames.Length > 0)
				{
					_requestTimer?.SetProperties(dbLogonUserNames);

					return _logger.PushProperties(false, dbLogonUserNames);
				}
			} 
			
			return null;
		}
		
		/// <summary>
		/// Subscribes the five renderer handlers. Every caller pairs this with
		/// DetatchRendererEvents on the same m_Renderer in a finally block.
		/// </summary>
		private void AttachRendererEvents()
		{
			m_Renderer.ConnectionReqiresUserIDAndPassword += Renderer_ConnectionReqiresUserIDAndPassword;
			m_Renderer.DBConnectionReqiresUserIDAndPassword += Renderer_DBConnectionReqiresUserIDAndPassword;
			m_Renderer.SqlConnectionReqiresUserIDAndPassword += Renderer_SqlConnectionReqiresUserIDAndPassword;
			m_Renderer.AuthenticationRequestReqired += Rendered_AuthenticationRequestReqired;
			m_Renderer.ConnectionsReady += Renderer_ConnectionsReady;
		}

		/// <summary>
		/// Safe to call when no renderer was created, as happens when a request fails before
		/// rendering.
		/// </summary>
		private void DetatchRendererEvents()
		{
			if (m_Renderer != null)
			{
				m_Renderer.ConnectionReqiresUserIDAndPassword -= Renderer_ConnectionReqiresUserIDAndPassword;
				m_Renderer.DBConnectionReqiresUserIDAndPassword -= Renderer_DBConnectionReqiresUserIDAndPassword;
				m_Renderer.SqlConnectionReqiresUserIDAndPassword -= Renderer_SqlConnectionReqiresUserIDAndPassword;
				m_Renderer.AuthenticationRequestReqired -= Rendered_AuthenticationRequestReqired;
				m_Renderer.ConnectionsReady -= Renderer_ConnectionsReady;
			}
		}

		/// <summary>
		/// A new list for each update, so messages from an earlier request are not sent again.
		/// </summary>
		private void AttachWorkbookUpdateEvents()
		{
			_messages = new List<TalmeVio.Web.Mvc.UIMessage>();
			m_Workbook.Controller.Message += Controller_Message;
		}
		/// <summary>
		/// Called from a finally block after dispatch, because the controller belongs to the stored
		/// workbook and outlives this request.
		/// </summary>
		private void DetachWorkbookUpdateEvents()
		{
			m_Workbook.Controller.Message -= Controller_Message;
		}
		/// <summary>
		/// Collects each controller message for the RenderParts call that follows.
		/// </summary>
		private void Controller_Message(object sender, TalmeVio.Web.Mvc.UIMessage e)
		{
			_messages.Add(e);
		}
		/// <summary>
		/// Forwards the renderer's notice to the controller of the current workbook.
		/// </summary>
		private void Renderer_ConnectionsReady(object sender, EventArgs e)
		{
			m_Workbook.Controller.ConnectionsReady();
		}

		/// <summary>
		/// Creates a renderer and loads the report. The ApplyParameters handler builds the
		/// MvcWorkbook, selects the default aspect, runs applyParameters and saves a parameter
		/// snapshot. The book then gets its Guid and DPI and is added to OpenWorkbooks. Callers
		/// depend on that handler having run before LoadReport returns.
		/// </summary>
		private void LoadWorkbook(string Path, int renderMode, int Dpi, Guid? guid, Action<ParameterCollection> applyParameters)
		{
			// The culture comes from the current request, not from a stored book, because no book
			// exists yet.
			m_CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(Page.GetCurrentCultureName(Context));

			m_Renderer = new WebRenderer(this);
			// m_Workbook is assigned only inside this handler. Code after LoadReport depends on
			// the renderer having raised ApplyParameters.
			EventHandler OnLoadReport = (s, e) =>
			{
				var wController = new WebBookController(m_Renderer.Book);
				m_Workbook = new MvcWorkbook(wController);
				m_Workbook.RenderMode = (Browser.RenderModes)renderMode;

				ParameterCollection? loadedParams = null;
				// The user's default aspect wins over the workbook's, and Guid.Empty means no
				// default. For example, with a user default of Guid.Empty and a workbook default
				// G, aspect G is used.
				var defaspect = m_Renderer.Book.UserAspects.DefaultAspect != Guid.Empty ? m_Renderer.Book.UserAspects.DefaultAspect : m_Renderer.Book.WorkbookAspects.DefaultAspect;
				if (defaspect != Guid.Empty)
				{
					// Searches both the workbook and user aspects. If none has the Guid, no
					// parameters are loaded and ActiveAspect is left as it is.
					var aspect = m_Renderer.Book.WorkbookAspects.Union(m_Renderer.Book.UserAspects)
																	.FirstOrDefault(a => a.Guid == defaspect);
					if (aspect != null)
                    {
						loadedParams = (TalmeVio.Web.Mvc.Model.ParameterCollection)aspect.Parameters;
						m_Renderer.Book.ActiveAspect = aspect;
                    }
				}

				//Parameters may be supplied both on the Query Sting and in each aspect. 
				//Parameters supplied on the Query String are effective throughout the entire worksheet
				//so they can be passed to the next worksheet or view via the Global Parameter placeholders.

				//The intent is to apply the aspect-specific parameters first then the Query string parameters.
				//We set the default or user-chosen aspect prior to setting the aspect parameters. 

				applyParameters(loadedParams);

				//Save a new aspect containing the current parameters so the 
				//'Save as Default' option works just as it would in single-user mode.
				var curaspect = new WorkbookAspect();
				// Taken after applyParameters, so the snapshot holds the merged aspect and request
				// values.
				curaspect.SaveParameters(m_Renderer.Book);
				m_Renderer.Book.AspectForDefault = curaspect;
			};
			
			try
			{
				// Authentication requests raised during the load are collected only while
				// LoadReport runs. Both handlers are removed in finally, even when the load
				// throws.
				m_Renderer.AuthenticationRequestReqired += Rendered_AuthenticationRequestReqired;
				m_Renderer.ApplyParameters += OnLoadReport;
				m_Renderer.LoadReport(Path, this, false);
			}
			finally
			{
				m_Renderer.AuthenticationRequestReqired -= Rendered_AuthenticationRequestReqired;
				m_Renderer.ApplyParameters -= OnLoadReport;
			}

			// A reload passes the client's TabID here, so the rebuilt book is stored under the key
			// the client already uses.
			if (guid.HasValue)
				m_Renderer.Book.Guid = guid.Value;

			m_Renderer.Book.WindowInfo.Dpi = Dpi;
			OpenWorkbooks.Add(m_Renderer.Book.Guid, m_Workbook);
		}

		/// <summary>
		/// Rebuilds a closed tab from "path&amp;name=value&amp;…". The part before the first
		/// '&amp;' is URL-decoded as the path. For example,
		/// "Sales.xlsx&amp;Region=North&amp;Region=South" gives path Sales.xlsx and Region=[North,
		/// South]. The workbook is then prepared for all sheets.
		/// </summary>
		private void ReloadWorkbookWithParameters(Guid TabID, string ReportPathWithParameters)
        {
			int idx = ReportPathWithParameters.IndexOf('&');
			string path =  idx == -1 ? ReportPathWithParameters : ReportPathWithParameters.Substring(0, idx);
			path = HttpUtility.UrlDecode(path);
			// The aspect parameters handed in are not applied here; only the pairs from the URL
			// are.
			Action<ParameterCollection> applyParameters = (parms) => {
				if (idx > -1)
				{
					string[] pairs = ReportPathWithParameters.Substring(idx + 1).Split('&');
					Dictionary<string, IList<object?>> mergedParms = new Dictionary<string, IList<object?>>();

					foreach (string pair in pairs)
					{
						//Placeholders contain an = sign and are processed by the engine, so only test for =, not ==.
						string[] nameVal = pair.Split('=');
						// A pair must split into exactly two parts. "a=b=c" and a bare "flag" are
						// both dropped.
						if (nameVal.Length == 2)
						{
							IList<object?> vals;
							if (!mergedParms.TryGetValue(nameVal[0], out vals))
							{
								vals = new List<object?>();
								mergedParms.Add(nameVal[0], vals);
							}
							// Only values are URL-decoded. Names are used as they appear, and a
							// repeated name adds another value to the same list.
							vals.Add(HttpUtility.UrlDecode(nameVal[1]));
						}
					}
					ApplyParameters(m_Workbook, mergedParms, true);
				}
			};
			// A rebuilt tab uses render mode 0 and 96 DPI rather than the client's original
			// settings.
			LoadWorkbook(path, 0, 96, TabID, applyParameters);
			m_Renderer.UpdatePasswords();
			PrepareReport(m_Renderer, m_Workbook, true);
		}

		/// <summary>
		/// Builds the object that RenderWithCss serialises instead of HTML when credentials are
		/// needed. It holds hasConnectionLogon, TabID, a client method name and its arguments,
		/// chosen in this priority: Google sheets, Power BI, interactive sign-in, pending
		/// authentication request, then username and password prompts.
		/// </summary>
		private  object GetConnectionRequiredScript()
		{
			dynamic json = new System.Dynamic.ExpandoObject();
			json.hasConnectionLogon = true;
			json.TabID = m_Workbook.Book.Guid.ToString();

			// A GSheets connection is in this list only when no Google credentials existed,
			// because Renderer_SqlConnectionReqiresUserIDAndPassword drops it otherwise.
			var authenticationRequired = m_SqlConnectionsNeedingPasswords?.Any(c => c.Type == RelationalConnectionType.GSheets) == true;
			
			// Only ExternalSource objects can be described, and any other type throws
			// NotImplementedException. index is the source's position in ExternalSources, and
			// UpdateAuthenticationRequestToken reads it back as auth.index.
			object GetAuthObjectForJS(object authObj)
			{
				if (authObj is ExternalSource src)
				{
					var returnVal = new JObject();
					returnVal.Add("type", "ExternalSource");
					returnVal.Add("tenant", src.Tenant);
					returnVal.Add("site", src.SiteUrl);

					returnVal.Add("index", m_Workbook.Book.ExternalSources.IndexOf(src));
					return returnVal;
				}
				else throw new NotImplementedException();
			}

			string method;
			object[] args;

			if (authenticationRequired)
			{
				var redirect = Authentication.GetRedirect(GetGoogleAuthState());
				method = "UpdateWebAuth";
				args = new object[] { redirect };
			}
			else if (m_Workbook.Book.RequiresPowerBIAccessToken && !TryGetPowerBIToken(out _))
			{
				var authority = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>().Authority;
				method = "UpdatePowerBIAuth";
				args = new object[] { PowerBIController.Resource, AppSettings.PowerBiClientID, AppSettings.PowerBiRedirectUrl, authority, false };
			}
			else if (TryGetConnectionRequiresAccessWithInteractiveSignIn(out TalmeVio.Data.IConnection signInConnection))
			{
				var script = new ConnectionAuthentication(DataEngine).GetAuthenticationScript(signInConnection);
				method = "DispatchAuthentication";
				args = new object[] { script };
			}
			else if (m_AuthenticationRequests?.Count > 0)
			{
				// Only the first pending request is sent. runImmediately is always false here.
				var (authObj, authRequest) = m_AuthenticationRequests.First();
				bool runImmediately = false;
				method = "UpdateAzureAuth";
				args = new object[] { "AuthenticationRequest", authRequest.ClientID, authRequest.RedirectUri, authRequest.Authority, authRequest.Scopes, GetAuthObjectForJS(authObj), runImmediately, false };
			}
			else
			{
				// populate the arguments based on the required connections or logins
				var userIDs = new object[0];
				var dbGuids = new object[0];
				var sqlConnectionIDs = new object[0];

				// Connections that share a password key are grouped so each stored password is
				// prompted for once. For example, three connections where two share a key give two
				// IDs, the first of each group.
				if (m_ConnectionsNeedingPasswords != null)
					userIDs = (from conn in m_ConnectionsNeedingPasswords
							   group conn by TalmeVio.Data.UserPassword.GetPasswordKey(conn) into connsForPw
							   let conn = connsForPw.First()
							   select conn.Id).Cast<object>().ToArray();

				if (m_DBConnectionsNeedingPasswords != null)
					dbGuids = m_DBConnectionsNeedingPasswords.Select(conn => conn.Guid.ToString()).Cast<object>().ToArray();

				if (m_SqlConnectionsNeedingPasswords != null)
					sqlConnectionIDs = m_SqlConnectionsNeedingPasswords.Select(conn => conn.Id).Cast<object>().ToArray();

				method = "UpdatePasswords";
				// The argument order matches UpdatePasswordsAndRender's ConnectionIDs, DBGuids and
				// sqlConnectionIDs. The client's Names and Passwords must follow the same order.
				args = new object[] { userIDs, dbGuids, sqlConnectionIDs };
			}

			json.method = method;
			json.args = args;
			return json;
		}

		/// <summary>
		/// TryGetInstance's result is ignored. Success is judged only by whether the token it set
		/// is non-empty.
		/// </summary>
		private static bool TryGetPowerBIToken(out string token)
		{
			ServiceProvider.Current.TryGetInstance("PowerBIAccessToken", out token);
			return !token.IsNullOrEmpty();
		}

		/// <summary>
		/// Decides whether RenderWithCss answers with a prompt script. Interactive sign-in is not
		/// checked here, so the DispatchAuthentication branch is reached only when one of these
		/// conditions is also true.
		/// </summary>
		private bool ConnectionPasswordsRequired
		{
			get
			{
				return ((m_ConnectionsNeedingPasswords != null && m_ConnectionsNeedingPasswords.Count > 0)
						|| (m_DBConnectionsNeedingPasswords != null && m_DBConnectionsNeedingPasswords.Count > 0)
						|| (m_SqlConnectionsNeedingPasswords != null && m_SqlConnectionsNeedingPasswords.Count > 0)
						|| (m_AuthenticationRequests != null && m_AuthenticationRequests.Count > 0)
						|| (m_Workbook.Book.RequiresPowerBIAccessToken && !TryGetPowerBIToken(out _)));
			}
		}

		/// <summary>
		/// Cube connections are checked first, then relational ones, and the first that needs
		/// interactive sign-in is returned. Connections set to prompt for a username and password
		/// are skipped, because the password dialog handles them.
		/// </summary>
		private bool TryGetConnectionRequiresAccessWithInteractiveSignIn(out TalmeVio.Data.IConnection connection)
		{
			DataAccessAuthenticationChecker ac = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
			connection = null;
			foreach (var c in m_Workbook.Book.Connections.Where(c => c.Type.CanHaveInteractiveSignIn() && !c.UsePromptForUsernamePassword()))
			{
				if (ac.RequiresAccessWithInteractiveSignIn(c))
				{
					connection = c;
					break;
				}
			}
			if (connection == null)
			{
				foreach (var c in m_Workbook.Book.RelationalConnections.Where(c => c.Type.CanHaveInteractiveSignIn() && !c.UsePromptForUsernamePassword()))
				{
					if (ac.RequiresAccessWithInteractiveSignIn(c))
					{
						connection = c;
						break;
					}
				}
			}
			return connection != null;
		}

		/// <summary>
		/// Called by the renderer for each connection without a usable password. The list is
		/// created on the first call.
		/// </summary>
		private void Renderer_ConnectionReqiresUserIDAndPassword(Connection conn)
		{
			if (m_ConnectionsNeedingPasswords == null)
				m_ConnectionsNeedingPasswords = new List<Connection>();

			m_ConnectionsNeedingPasswords.Add(conn);
		}
		private void Renderer_DBConnectionReqiresUserIDAndPassword(QueryTableConnection conn)
		{
			if (m_DBConnectionsNeedingPasswords == null)
				m_DBConnectionsNeedingPasswords = new List<QueryTableConnection>();

			m_DBConnectionsNeedingPasswords.Add(conn);
		}
		private void Renderer_SqlConnectionReqiresUserIDAndPassword(RelationalConnection conn)
		{
			// A GSheets connection is ignored once Google credentials exist for the current auth
			// state, so no prompt is raised for it.
			if (conn.Type == RelationalConnectionType.GSheets && Authentication.HasCredentials(GetGoogleAuthState()))
			{
				return;
			}

			if (m_SqlConnectionsNeedingPasswords == null)
				m_SqlConnectionsNeedingPasswords = new List<RelationalConnection>();

			m_SqlConnectionsNeedingPasswords.Add(conn);
		}

		/// <summary>
		/// Stores the request's source and details. One entry is enough to make
		/// ConnectionPasswordsRequired true.
		/// </summary>
		private void Rendered_AuthenticationRequestReqired(object sender, TalmeVio.EventArgs<(object, AuthenticationRequest)> e)
		{
			if (m_AuthenticationRequests == null)
				m_AuthenticationRequests = new List<(object, AuthenticationRequest)>();

			m_AuthenticationRequests.Add(e.Data);
		}

		/// <summary>
		/// Stores the submitted credentials and renders again. The clear callback forgets the same
		/// connections' passwords only when the render fails with HTTP 401, so wrong credentials
		/// are not kept.
		/// </summary>
		[OperationContract]
		public string[] UpdatePasswordsAndRender(string clientStatus, 
											int[] ConnectionIDs, Guid[] DBGuids, int[] sqlConnectionIDs, 
											string[] Names, string[] Passwords,
											string googleAuthCode, string powerBIAuthCode)
		{
			return UpdateAuthAndRender(clientStatus, 
				() => UpdatePasswords(ConnectionIDs, DBGuids, sqlConnectionIDs, Names, Passwords, googleAuthCode, powerBIAuthCode), 
				() => ClearPasswords(ConnectionIDs, DBGuids, sqlConnectionIDs));
		}

		/// <summary>
		/// Passes an OAuth code for connection connId. An empty code skips the update, but the
		/// workbook is still rendered again.
		/// </summary>
		[OperationContract]
		public string[] UpdateConnectionToken(string clientStatus, int connId, string authCode)
		{
			return UpdateAuthAndRender(clientStatus, () => 
			{
				if (!authCode.IsNullOrEmpty())
					m_Renderer.UpdateConnectionToken(connId, authCode);
			}, null);
		}

		/// <summary>
		/// authJson is the object built by GetAuthObjectForJS. An external source is authenticated
		/// and the whole report is reloaded. Any other type updates the token on the current
		/// renderer and renders the open workbook again.
		/// </summary>
		[OperationContract]
		public string[] UpdateAuthenticationRequestToken(string clientStatus, string authJson, string authToken)
		{
			dynamic auth = JsonConvert.DeserializeObject(authJson);
			if ((string)auth.type == "ExternalSource")
			{
				//This path starts a new session, as the authentication happens as part of the load of the workbook.
				//There is no connection dialog, and the load happens after we know the external 
				//source authentication status, so we can't just re-prime the renderer and use 
				//the session previously in use, as the connection dialog or google sheets are.

				ClientStatus ws = new ClientStatus();
				ws.Xml = clientStatus;
				if (!OpenWorkbooks.TryGetValue(ws.TabID, out MvcWorkbook workbook))
					return ReportSessionExpiredEx(ws.TabID, ws.ReportPath);

				// auth.index is the position in ExternalSources that was sent to the client. The
				// DPI and applied parameters are kept so the reload matches the current view.
				var src = workbook.Book.ExternalSources[(int)auth.index];
				int Dpi = workbook.Book.WindowInfo.Dpi;
				var names = workbook.Book.AppliedParameters.Select(x => x.Name).ToArray();
				var values = workbook.Book.AppliedParameters.Select(x => (object?[]?)x.Values).ToArray();

				var renderer = new WebRenderer(this);
				renderer.UpdateExternalSourceAuth(src, authToken);
				// The old entry is removed before LoadAndRender loads the report again and adds
				// the new book.
				OpenWorkbooks.Remove(ws.TabID);
				// Goes through the full load path with render mode 0 and the previous parameters
				// as request parameters.
				return LoadAndRender(clientStatus, 0, Dpi, names, values);
			}
			else
				return UpdateAuthAndRender(clientStatus, () => 
				{
					if (!authToken.IsNullOrEmpty())
						m_Renderer.UpdateAuthRequestToken(authJson, authToken);
				}, null);
		}

		/// <summary>
		/// Shared by the credential operations. It binds a new renderer to the stored book,
		/// attaches events, runs updateAuth, checks passwords again and renders. If connections
		/// still need credentials, RenderWithCss returns the prompt again.
		/// </summary>
		private string[] UpdateAuthAndRender(string clientStatus, System.Action updateAuth, System.Action clearAuth = null)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus ws = new ClientStatus();
						ws.Xml = clientStatus;

						if (!OpenWorkbooks.TryGetValue(ws.TabID, out m_Workbook))
							return ReportSessionExpiredEx(ws.TabID, ws.ReportPath);

						// Culture comes from the stored book, because no new load runs.
						m_CurrentCulture = m_Workbook.Book.CurrentCulture;
						m_Renderer = new WebRenderer(this);
						m_Renderer.Book = m_Workbook.Book;

						using (AddBookLogging(_requestTimer))
						{
							AttachRendererEvents();
							// updateAuth uses m_Renderer, so it must run after the renderer is
							// assigned and its events are attached.
							updateAuth();
							m_Renderer.UpdatePasswords(true, false);

							return RenderWithCss(ws);
						}
					}
					catch (Exception ex)
					{
						// clearAuth runs only when FindException finds an
						// HttpRequestExceptionWithDetails with status 401. Other failures keep the
						// stored credentials.
						if (ex.FindException<HttpRequestExceptionWithDetails>(e => e.StatusCode == HttpStatusCode.Unauthorized) is not null)
							clearAuth?.Invoke();

						HandleExceptionInRequest(ex, nameof(UpdateAuthAndRender));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
			finally
			{
				if (m_Renderer != null)
					DetatchRendererEvents();
			}
		}

		
		/// <summary>
		/// Names and Passwords are shared arrays consumed by one running index: first one entry per
		/// ConnectionID, then per DBGuid, then per sqlConnectionID. For example, [4], [g] and [1]
		/// use indexes 0, 1 and 2. Shorter arrays throw IndexOutOfRangeException.
		/// </summary>
		private void UpdatePasswords(int[] ConnectionIDs, Guid[] DBGuids, int[] sqlConnectionIDs, 
									string[] Names, string[] Passwords,
									string googleAuthCode, string powerBIAuthCode)
		{
			// get the conn objects that we gave with the password request
			// .. so that we can store just to the user's dictionary
			int ni = 0;
			if (ConnectionIDs != null)
				foreach (int ConnectionID in ConnectionIDs)
				{
					Connection conn = m_Renderer.Book.Connections[ConnectionID];
					var	UserName = Names[ni];
					var	Password = Passwords[ni];
					TalmeVio.Data.UserPassword.SetStoredPassword(UserPasswords, conn, UserName, Password);
					ni++;
				}


			if (DBGuids != null)
				foreach (Guid guid in DBGuids)
				{
					// The query-table connection is found by Guid across every worksheet's query
					// tables, and the first match is used.
					var conn = (from q in m_Workbook.Book.Worksheets.Cast<WebSheet>().SelectMany(sheet => sheet.QueryTables.AsWebQueryTables(), (sheet, qt) => new { sheet, qt })
								where q.qt.DbConnection.Guid == guid
								select q.qt.DbConnection).FirstOrDefault();

					var	UserName = Names[ni];
					var	Password = Passwords[ni];
					// Query-table passwords are stored against the relational form of the
					// connection, in DBUserPasswords.
					TalmeVio.Data.UserPassword.SetStoredPassword(DBUserPasswords, conn.ToRelationalConnection(), UserName, Password);
					ni++;
				}

			if (sqlConnectionIDs != null)
				foreach (int ConnectionID in sqlConnectionIDs)
				{
					var conn = m_Renderer.Book.RelationalConnections[ConnectionID];
					var	UserName = Names[ni];
					var	Password = Passwords[ni];
					TalmeVio.Data.UserPassword.SetStoredPassword(SqlUserPasswords, conn, UserName, Password);
					ni++;
				}

			// Submits the Google code used by the Google sheets authentication.
			if (!string.IsNullOrEmpty(googleAuthCode))
				Authentication.SubmitAuthCode(googleAuthCode);

			// The Power BI code is exchanged for an access token, which is stored in WebAuthTokens
			// under the Power BI type and resource.
			if (!string.IsNullOrEmpty(powerBIAuthCode))
			{
				var authenticator = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
				var token = authenticator.GetAccessToken(powerBIAuthCode, PowerBIController.Resource, PowerBIController.Scopes);
				WebAuthTokens[WebAuthenticationTypes.PowerBI, null, PowerBIController.Resource] = token;
			}
		}

		/// <summary>
		/// Removes stored passwords for the same connections that UpdatePasswords would have set,
		/// using the same lookups.
		/// </summary>
		private void ClearPasswords(int[] ConnectionIDs, Guid[] DBGuids, int[] sqlConnectionIDs)
		{
			if (ConnectionIDs != null)
				foreach (int ConnectionID in ConnectionIDs)
				{
					Connection conn = m_Renderer.Book.Connections[ConnectionID];
					TalmeVio.Data.UserPassword.ClearStoredPassword(UserPasswords, conn);
				}

			if (DBGuids != null)
				foreach (Guid guid in DBGuids)
				{
					var conn = (from q in m_Workbook.Book.Worksheets.Cast<WebSheet>().SelectMany(sheet => sheet.QueryTables.AsWebQueryTables(), (sheet, qt) => new { sheet, qt })
								where q.qt.DbConnection.Guid == guid
								select q.qt.DbConnection).FirstOrDefault();
					TalmeVio.Data.UserPassword.ClearStoredPassword(DBUserPasswords, conn.ToRelationalConnection());
				}

			if (sqlConnectionIDs != null)
				foreach (int ConnectionID in sqlConnectionIDs)
				{
					var conn = m_Renderer.Book.RelationalConnections[ConnectionID];
					TalmeVio.Data.UserPassword.ClearStoredPassword(SqlUserPasswords, conn);
				}
		}

		/// <summary>
		/// Renders the open workbook again after checking passwords. The client uses it after a
		/// state change that needs no event dispatch.
		/// </summary>
		[OperationContract]
		public string[] ReloadAndRender(string clientStatus)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus ws = new ClientStatus();
						ws.Xml = clientStatus;

						if (!OpenWorkbooks.TryGetValue(ws.TabID, out m_Workbook))
							return ReportSessionExpiredEx(ws.TabID, ws.ReportPath);

						m_CurrentCulture = m_Workbook.Book.CurrentCulture;
						m_Renderer = new WebRenderer(this);
						m_Renderer.Book = m_Workbook.Book;

						using (AddBookLogging(_requestTimer))
						{
							AttachRendererEvents();
							m_Renderer.UpdatePasswords();

							return RenderWithCss(ws);
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(ReloadAndRender));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
			finally
			{
				// Called unconditionally, because DetatchRendererEvents checks m_Renderer for null
				// itself.
				DetatchRendererEvents();
			}
		}
		/// <summary>
		/// Dispatches a client event, such as a click or a change, to the workbook's controller and
		/// returns the partial render from RenderWithoutCss. A closed tab is rebuilt from
		/// ReportPathWithParameters when the client supplied one.
		/// </summary>
		[OperationContract]
		public string[] UpdateAndRender(string clientStatus, string ServerEvent, string[] Names, string[] Values)
		{
			try
			{
				// Parsed before BeginRequest so the timer can name the report path and tab.
				ClientStatus ws = new ClientStatus();
				ws.Xml = clientStatus;

				using (BeginRequest())
				{
					using (var wsTimer = _logger.InformationTimer($"UpdateAndRender for {{ReportPath}} in {{TabID}}", ws.ReportPath, ws.TabID).WithCallerName(nameof(UpdateAndRender)))
					{
						try
						{
							if (!OpenWorkbooks.TryGetValue(ws.TabID, out m_Workbook))
							{
								// Without a reload path, a closed tab can only report expiry.
								if (String.IsNullOrEmpty(ws.ReportPathWithParameters))
									return ReportSessionExpiredEx(ws.TabID, ws.ReportPath);
								ReloadWorkbookWithParameters(ws.TabID, ws.ReportPathWithParameters);
							}
							else
							{
								m_CurrentCulture = m_Workbook.Book.CurrentCulture;
								m_Renderer = new WebRenderer(this);
								m_Renderer.Book = m_Workbook.Book;
							}

							using (AddBookLogging(_requestTimer, wsTimer))
							{
								// Runs the update inside RenderWithoutCss, so controller messages
								// and any dialog opened by the event are seen by the same render.
								return RenderWithoutCss(ws, () =>
								{
									try
									{
										AttachWorkbookUpdateEvents();
										DispatcherParameters dp = new DispatcherParameters(this, OpenWorkbooks, m_Workbook, m_Renderer, DataEngine, ServerEvent, UserData, Names, Values);
										// Chart and map properties sent with the event are applied
										// before the controller handles it.
										m_Renderer.UpdateChartProps(dp.ChartProps);
										m_Renderer.UpdateMapProps(dp.MapProps);
										Dispatcher.DispatchEventToController(dp);
									}
									finally
									{
										// Detached even when dispatch throws, because the
										// controller outlives this request.
										DetachWorkbookUpdateEvents();
									}
								});
							}
						}
						catch (Exception ex)
						{
							HandleExceptionInRequest(ex, nameof(UpdateAndRender));
							throw;
						}
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
			finally
			{
				// Clears any dialog left on the stored book, including one set by an event whose
				// render failed.
				if (m_Workbook != null && m_Workbook.Book != null)
					m_Workbook.Book.ClearCurrentDialog();
			}
		}
		/// <summary>
		/// Full render for a load. It returns ["", prompt script JSON] while credentials are
		/// needed. Otherwise it returns html, load settings, css, slicer pane html and part JSON,
		/// with book-level objects included.
		/// </summary>
		private string[] RenderWithCss(ClientStatus cs)
		{
			if (ConnectionPasswordsRequired)
			{
				return new string[] { "", JsonConvert.SerializeObject(GetConnectionRequiredScript()) };
			}
			using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
			{
				var ssView = RenderReport(m_Renderer, m_Workbook, cs, true, out string html, out string slicerPaneHtml, out string css, out object json);
				return new string[] { html, GetLoadSettingsJs(ssView), css, slicerPaneHtml, JsonConvert.SerializeObject(json) };
			}
		}

		/// <summary>
		/// Partial render after an update. A dialog opened by the update is cleared and returned as
		/// [dialog html, "SHOWDIALOG", dialog JSON]. Otherwise seven strings are returned, with the
		/// CSS slot null and the last two filled only when a viewport popup is open.
		/// </summary>
		private string[] RenderWithoutCss(ClientStatus cs, System.Action UpdateAction)
		{
			using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
			{
				if (UpdateAction != null)
					UpdateAction();

				if (m_Renderer.Book.CurrentDialog != null)
				{
					var dialog = m_Renderer.Book.CurrentDialog;
					// The dialog is cleared before it is returned, so the next render does not
					// show it again.
					m_Renderer.Book.ClearCurrentDialog();
					var dialogHtml = dialog.Item2.Control.ToHtml(1024);
					return new string[] { dialogHtml, "SHOWDIALOG", GetDialogJavascript(dialog.Item2) };
				}

				var ssView = RenderReport(m_Renderer, m_Workbook, cs, false, out string html, out string slicerPaneHtml, out object json);
				string title;
				string vpHtml;

				if (cs.ViewportPopupID == Guid.Empty)
				{
					vpHtml = null;
					title = null;
				}
				else
				{
					RenderViewport(m_Workbook, cs.ViewportPopupID, out title, out vpHtml);
				}

				return new string[] { html, GetLoadSettingsJs(ssView), null /* previously CSS*/ , slicerPaneHtml, JsonConvert.SerializeObject(json), title, vpHtml };
			}
		}


		/// <summary>
		/// Writes name and title, plus width and height only when Size is not Size.Empty. Numbers
		/// use the invariant culture so the decimal form does not depend on the server's locale.
		/// </summary>
		private string GetDialogJavascript(TalmeVio.Web.Extensions.UI.Dialog dialog)
		{
			StringBuilder sb = new StringBuilder();


			sb.Append(@"{""name"":" + dialog.Name.EscapeString(true) + @",""title"":" + dialog.Title.EscapeString(true)
						+ (dialog.Size == Size.Empty ? "" : @",""width"":" + dialog.Size.Width.ToString(CultureInfo.InvariantCulture)
							+ @",""height"":" + dialog.Size.Height.ToString(CultureInfo.InvariantCulture)) + @"}");

			return sb.ToString();
		}


		/// <summary>
		/// Builds the client's load settings JSON by hand: slicer and map flags, then map script
		/// lists and key when maps exist, then image paths for a dashboard with small multiples.
		/// </summary>
		private string GetLoadSettingsJs(TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetViewState ssView)
		{
			
			bool hasSlicerPane = m_Renderer.Book.DimensionSlicers.Count > 0;
			bool hasExcelMaps = m_Renderer.Book.ActiveWebSheet.Maps.Count > 0;
			// Counts small multiple charts on the sheet plus those shown through visible
			// SpreadsheetChart viewports. Any chart of the Map custom type sets the flag sent as
			// hasSmallMultipleMaps.
			bool hasBingMaps = m_Renderer.Book.ActiveWebSheet.SmallMultipleCharts.Concat(
								m_Renderer.Book.ActiveWebSheet.VisibleViewports.Where(vp => vp.FloatingObjectType == FloatingObjectTypes.SpreadsheetChart)
								.Select(vp => m_Renderer.Book.FindSmallMultipleChart(new Guid(vp.FloatingObjectID))))
								.Any(smc => smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Map);
			bool hasMaps = (hasExcelMaps || hasBingMaps);
			// Only dashboards with at least one small multiple chart ask the client to preload
			// images.
			bool preloadimages = this.m_Renderer.Book.ActiveWebSheet.IsDashboard && this.m_Renderer.Book.ActiveWebSheet.SmallMultipleCharts.Count != 0;

			// We are not dealing with a webform here. We don't want to inherit from page

			StringBuilder sb = new StringBuilder();

			sb.Append("{");
			sb.Append(@"""hasbookslicers"":" + hasSlicerPane.ToString().ToLowerInvariant());
			sb.Append(@",""hasExcelMaps"":" + hasExcelMaps.ToString().ToLowerInvariant());
			sb.Append(@",""hasSmallMultipleMaps"":" + hasBingMaps.ToString().ToLowerInvariant());
			sb.Append(@",""hasmaps"":" + hasMaps.ToString().ToLowerInvariant());
			if (hasMaps)
			{
				// The set keeps each map type once, and each type becomes one key in maptypeurls.
				HashSet<string> mapTypes = new HashSet<string>();
				IEnumerable<string> mapscripts = Enumerable.Empty<string>();
				if (hasExcelMaps)
				{
					var mapType = LicenseCheck.MapType;

					mapscripts = mapscripts.Concat(Page.GetMapScriptFiles(mapType, ApplicationUrl,
																		  CurrentCulture,
																		  true));
					mapTypes.Add(mapType);
				}

				if (hasBingMaps)
				{
					mapscripts = mapscripts.ConcatOne(AppSettings.MicrosoftMapsJavascriptUri);
					mapTypes.Add("BING");
				}

				var maptypeurls = mapTypes.ToDictionary(x => x, x => Page.GetMapJsUri(x));
				sb.Append(@",""mapmanurl"":" + AppSettings.GoogleMapsMarkerManJavascriptUri.EscapeString(true));
				sb.Append(@",""maptypeurls"":" + JsonConvert.SerializeObject(maptypeurls));
				sb.Append(@",""mapscripts"":[");
				// The comma marker carries into the polygon loop below, so both loops add to one
				// comma-separated mapscripts array.
				string comma = "";
				foreach (string mapscript in mapscripts)
				{
					sb.Append(comma + "\"" + mapscript + "\"");
					comma = ",";
				}

				if (hasExcelMaps)
				{

					HashSet<string> placesCodeSetsUsed = new HashSet<string>();
					foreach (var map in m_Renderer.Book.ActiveWebSheet.Maps)
					{
						string pcs = null;

						// Marker settings take precedence over polygon settings. A map with
						// neither adds no place code set, and the set loads each polygon script
						// once.
						if (map.Markers.Enabled)
							pcs = map.Markers.PlaceCodeSet;
						else if (map.Polygons.Enabled)
							pcs = map.Polygons.PlaceCodeSet;

						if (!string.IsNullOrEmpty(pcs))
							placesCodeSetsUsed.Add(pcs);
					}

					foreach (var pcsName in placesCodeSetsUsed)
					{
						sb.Append(comma + "\"" + Page.GetClientIncludePath(@"~/Js/Maps/Polygons/" + pcsName + ".js") + "\"");
						comma = ",";
					}
				}

				sb.Append("]");
				sb.Append(",\"mapkey\":" + "\"" + LicenseCheck.MapGeneralAPIKey + "\"");
			}

			if (preloadimages)
			{
				sb.Append(",\"preloadimages\":[");
				string comma = "";
				foreach (var imgPath in ssView.Images)
				{
					sb.Append(comma + imgPath.EscapeString(true));
					comma = ",";
				}
				sb.Append("]");
			}

			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// Shows or hides the book's slicer pane. An unknown tab is ignored, and errors are
		/// rethrown to WCF after request-level handling, since there is no outer handler.
		/// </summary>
		[OperationContract]
		public void ToggleDimensionSlicerTaskPane(Guid TabID, bool visible)
		{
			using (BeginRequest())
			{
				try
				{
					if(OpenWorkbooks.TryGetValue(TabID, out MvcWorkbook report))
						report.Book.DimensionSlicers.Visible = visible;
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(ToggleDimensionSlicerTaskPane));
					throw;
				}
			}
		}

		[OperationContract]
		public void SetDashboardZoomItem(Guid TabID, Guid itemID)
		{
			using (BeginRequest())
			{
				try
				{
					if (OpenWorkbooks.TryGetValue(TabID, out MvcWorkbook report))
					{
						// Acts as a toggle: zooming the already zoomed item sets Guid.Empty, which
						// clears the zoom.
						if (report.Book.ActiveWorksheet.Dashboard.ZoomedItemGuid == itemID)
						{
							itemID = Guid.Empty;
						}
						report.Book.ActiveWorksheet.Dashboard.ZoomedItemGuid = itemID;
					}
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(SetDashboardZoomItem));
					throw;
				}
			}
		}


		/// <summary>
		/// Drops the tab's workbook from OpenWorkbooks, so later calls with this TabID take the
		/// session-expired path.
		/// </summary>
		[OperationContract]
		public void CloseReport(Guid TabID)
		{
			using (BeginRequest())
			{
				try
				{
					OpenWorkbooks.Remove(TabID);
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(CloseReport));
					throw;
				}
			}
		}

		/// <summary>
		/// Prepares a spreadsheet or dashboard view, which also prepares the report data, then
		/// renders the selected parts with the controller's StateID. This overload also returns
		/// CSS.
		/// </summary>
		private TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetViewState RenderReport(IRenderer renderer, MvcWorkbook report, ClientStatus cs, bool WriteBookLevelObjects,
											out string html, out string slicerPaneHtml, out string css, out object json)
		{
			var ssView = PrepareView(renderer, report, cs);

			CreatePartRenderer(report, cs, ssView)
				.RenderParts(report.Controller.StateID, WriteBookLevelObjects, out html, out slicerPaneHtml, out css, out json);
			return ssView.ssView;
		}

		/// <summary>
		/// Update variant: no CSS output. It passes the _messages collected during dispatch to
		/// RenderParts.
		/// </summary>
		private TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetViewState RenderReport(IRenderer renderer, MvcWorkbook report, ClientStatus cs, bool WriteBookLevelObjects, 
																						out string html, out string slicerPaneHtml, out object json)
		{
			var ssView = PrepareView(renderer, report, cs);

			CreatePartRenderer(report, cs, ssView)
				.RenderParts(report.Controller.StateID, WriteBookLevelObjects, _messages, out html, out slicerPaneHtml, out json);
			return ssView.ssView;
		}
		/// <summary>
		/// cs.Parts is used as read, so a status without renderparts passes 0 here.
		/// </summary>
		private WorkbookPartRenderer CreatePartRenderer(MvcWorkbook report, ClientStatus cs, IWorkbookPartSource view)
		{
			var partRenderer = new WorkbookPartRenderer(report.Book, view, report.Book.ZoomPct);
			partRenderer.Parts = cs.Parts;
			return partRenderer;
		}

		private IWorkbookPartSource PrepareView(IRenderer renderer, MvcWorkbook report, ClientStatus cs)
		{
			IWorkbookPartSource ssView;
			// Dashboard sheets use the dashboard serialiser sized from the client area. Other
			// sheets use the spreadsheet view.
			if (!report.Book.ActiveWebSheet.IsDashboard)
				ssView = PrepareSpreadsheetView(renderer, report);
			else
				ssView = PrepareDashboardView(renderer, report, cs);
			return ssView;
		}

		/// <summary>
		/// Order matters: the target is chosen and sizes are reset, resized and redrawn before the
		/// report data is prepared for the active sheet only.
		/// </summary>
		private TalmeVio.Web.Site.UserControl.DashboardControls.DashboardSerialiser  PrepareDashboardView(IRenderer renderer, MvcWorkbook report, ClientStatus cs)
		{
			var ssView = CreateDashboardView(report, cs);
			renderer.CheckDashboardSheet(report.Book.ActiveWorksheet);

			ssView.ResetControlSizes();

			ssView.ResizeControls();
			ssView.RedrawResizedControls();


			PrepareReport(renderer, report, false);
			return ssView;
		}

		private TalmeVio.Web.Site.UserControl.DashboardControls.DashboardSerialiser CreateDashboardView(MvcWorkbook report, ClientStatus cs)
		{
			var ssView = new TalmeVio.Web.Site.UserControl.DashboardControls.DashboardSerialiser(report);
			ssView.Zoom = report.Book.ZoomPct;
			ssView.DataEngine = DataEngine;
			ssView.BaseUrl = ApplicationUrl;

			// 2 pixels are taken off each dimension. For example, 1002 by 702 becomes 1000 by 700.
			ssView.Width = (double)cs.Width - 2;
			ssView.Height = (double)cs.Height - 2;

			var dashboard = ssView.Sheet.Dashboard;
			var target = dashboard.GetTarget(ssView.DiagonalSize, ssView.IsLandscape);
			dashboard.ActiveTargetID = target.TargetID;
			// When the target shows fewer rows than it holds, 16 pixels of width are reserved for
			// a vertical scrollbar. When it shows fewer columns, 16 pixels of height are reserved.
			// For example, 40 rows with 20 viewed turns width 1000 into 984.
			if (target.ViewedRows > 0 && target.Rows > target.ViewedRows)
				ssView.Width -= 16;
			if (target.ViewedColumns > 0 && target.Columns > target.ViewedColumns)
				ssView.Height -= 16;
			return ssView;
		}

		private TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView PrepareSpreadsheetView(IRenderer renderer, MvcWorkbook report)
		{
			var ssView = CreateSpreadsheetView(report);

			ssView.ResetControlSizes();

			((IRendererWS)renderer).GridsOnOtherSheetsToScript = ssView.GridsOnOtherSheetsToScript;

			PrepareReport(renderer, report, false);
			return ssView;
		}

		private TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView CreateSpreadsheetView(MvcWorkbook report)
		{
			TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView ssView = new TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView(report);
			ssView.ID = "ReportDiv";
			ssView.WriteInteractiveElements = true;
			// The microchart DPI override is cleared for interactive rendering.
			report.Book.WindowInfo.MicrochartRenderDpi = null;
			ssView.RenderMode = report.RenderMode;
			ssView.Zoom = report.Book.ZoomPct;
			ssView.DataEngine = base.DataEngine;
			ssView.BaseUrl = ApplicationUrl;
			return ssView;
		}

		/// <summary>
		/// While the renderer prepares the book, the book's ContextRequired requests are answered
		/// with this request's HttpContext. The handler is removed in finally, because the stored
		/// book would otherwise keep a reference to this instance.
		/// </summary>
		private void PrepareReport(IRenderer renderer, MvcWorkbook report, bool allSheets)
		{
			try
			{
				report.Book.ContextRequired += Book_ContextRequired;
				// Connection log properties apply only while preparation runs.
				using (AddConnectionLogging())
					((IRendererWS)renderer).PrepareReport(allSheets);
			}
			finally
			{
				report.Book.ContextRequired -= Book_ContextRequired;
			}
		}

		/// <summary>
		/// Prepares only the named sheets. Used by GetCellValues and has no connection logging.
		/// </summary>
		private void PrepareReport(IRenderer renderer, MvcWorkbook report, HashSet<string> sheets )
		{
			try
			{
				report.Book.ContextRequired += Book_ContextRequired;
				((IRendererWS)renderer).PrepareReport(sheets);
			}
			finally
			{
				report.Book.ContextRequired -= Book_ContextRequired;
			}
		}

		/// <summary>
		/// Looks for the trigger Guid on the active sheet first, then on any worksheet. When none
		/// matches, title and html are null. Otherwise the viewport is rendered at 100 percent zoom
		/// without its container div.
		/// </summary>
		private void RenderViewport(MvcWorkbook report, Guid guid, out string title, out string html)
		{

			var vp = report.Book.ActiveWebSheet.ViewportsWithTrigger[guid];

			if (vp == null)
				vp = report.Book.Worksheets.SelectMany(ws => ws.ViewportsWithTrigger, (ws, v) => new { ws, v })
					.Where(a => a.ws.ViewportsWithTrigger[guid] != null).Select(a => a.ws.ViewportsWithTrigger[guid]).FirstOrDefault();

			if (vp == null)
			{
				title = null;
				html = null;
			}
			else
			{
				title = vp.Title?.Value;

				var serialiser = new TalmeVio.Web.Site.UserControl.SpreadsheetControls.ViewportSerialiser(report.Book, 100, new TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetViewState(), WebRendererWS.DefaultCssCellPadding,
					(WebViewport)vp.Viewport, report.Book.ActiveWebSheet.Name);
				serialiser.BaseUrl = ApplicationUrl;
				serialiser.SupressContainerDiv = true;
				serialiser.CanFreezePanes = true;
				html = serialiser.ToHtml();
			}
		}

		/// <summary>
		/// Supplies the HttpContext of the request in progress.
		/// </summary>
		private void Book_ContextRequired(object sender, EventArgsWithReturnValue<System.Web.HttpContext> e)
		{
			e.Value = Context;
		}


		/// <summary>
		/// Menus do not depend on a tab, so no workbook lookup is made.
		/// </summary>
		[OperationContract]
		public string GetMenus()
		{
			using (BeginRequest())
			{
				try
				{
					var menu = WorkbookMenu.GetMenus();
					return WriteMenus(menu);
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(GetMenus));
					throw;
				}
			}
		}

		/// <summary>
		/// Returns the properties of a grid member. Axis 1 means columns and any other value means
		/// rows. Dimension and Member index into that axis.
		/// </summary>
		[OperationContract]
		public Dictionary<string, string> GetGridMemberProperties(Guid TabID, Guid GridID, int Axis, int Dimension, int Member)
		{
			using (BeginRequest())
			{
				try
				{
					Grid grid = OpenWorkbooks[TabID].Book.GetGrid(GridID);
					TalmeVio.Data.ReportDefinition.Axes axis = Axis == 1 ? TalmeVio.Data.ReportDefinition.Axes.Columns : TalmeVio.Data.ReportDefinition.Axes.Rows;
					var uniquename = grid.GetMemberInfo(axis, Dimension, Member).UniqueName;
					return DataEngine.GetMemberProps(grid.Report.Connection, uniquename);
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(GetGridMemberProperties));
					throw;
				}
			}
		}
		/// <summary>
		/// Evaluates the member formula in the cell at row Y and column X on the given sheet. The
		/// first full path is used as the member unique name on the connection the formula names.
		/// </summary>
		[OperationContract]
		public Dictionary<string, string> GetFormulaMemberProperties(Guid TabID, int SheetIndex, int X, int Y)
		{
			using (BeginRequest())
			{
				try
				{
					MvcWorkbook report = OpenWorkbooks[TabID];
					var wbWebBook = report.Book;
					var wbWebSheet = report.Book.WebSheets[SheetIndex];
					var cell = ((Workbook)wbWebBook).Worksheets[wbWebSheet.Name].Cells[Y, X];

					TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaSnifferType;
					int iConnectionIndex;
					string sConnectionObjectPath;
					string[] sFullPaths;
					int? iLevels;
					int? iLimit;
					report.Book.ArgumentSniffer.EvaluateXL3MemberFormula(cell, out formulaSnifferType, out  iConnectionIndex,
																							  out sConnectionObjectPath,
																							  out sFullPaths,
																							  out iLevels, out iLimit);

					var sMemberUniqueName = sFullPaths[0];

					Connection wbConnection = wbWebBook.Connections[iConnectionIndex];
					return DataEngine.GetMemberProps(wbConnection, sMemberUniqueName);
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(GetFormulaMemberProperties));
					throw;
				}
			}
		}


		/// <summary>
		/// x and y are offsets from the grid's data origin. For example, origin (3,5) with x=2 and
		/// y=1 reads the cell at (5,6). The members at column x and row y of every dimension become
		/// the axis coordinates.
		/// </summary>
		[OperationContract]
		public string GetGridCubeCell(Guid TabID, Guid GridID, int x, int y)
		{
			using (BeginRequest())
			{
				try
				{
					var wbWebBook = OpenWorkbooks[TabID].Book;

					WebSheet wbWebSheet;
					Grid thegrid = wbWebBook.GetGrid(GridID, out wbWebSheet);

					Point gridpos = thegrid.GetDataOrigin();
					gridpos.Offset(x, y);
					var wbCellReport = wbWebSheet.Cells[gridpos].Value;

					return GetReportCoordinateJson(wbWebBook, thegrid.Report, wbCellReport, new[] {
						Tuple.Create(Axes.Columns, thegrid.MembersOnColumns.Select(mems => mems[x].UniqueName)),
						Tuple.Create(Axes.Rows, thegrid.MembersOnRows.Select(mems => mems[y].UniqueName))
					});
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(GetGridCubeCell));
					throw;
				}
			}
		}

		[OperationContract]
		public string GetFormulaCubeCell(Guid TabID, int SheetIndex, int x, int y)
		{
			using (BeginRequest())
			{
				try
				{
					TalmeVio.Web.Mvc.Model.WebBook wbWebBook = OpenWorkbooks[TabID].Book;

					var cell = ((Workbook)wbWebBook).Worksheets[SheetIndex].Cells[y, x];

					// Splits the lookup or read-write formula's arguments into a connection index,
					// hierarchy paths and member names, with one member name per path.
					wbWebBook.ArgumentSniffer.EvaluateXL3LookupOrRWArguments(cell, out var iConnectionIndex, out var fullPaths, out var uniqueNames);
					Connection wbConnection = wbWebBook.Connections[iConnectionIndex];

					List<string> knownHierarchies = new List<string>();
					List<IEnumerable<string>> knownMembers = new List<IEnumerable<string>>();
					List<string> unknownHierarchies = new List<string>();
					List<string> unknownMembers = new List<string>();

					for (int i = 0; i < fullPaths.Length; i++)
					{
						string[] uniqueName;
						// Members the query client resolves become filter coordinates. Members it
						// cannot resolve are listed as one column axis with their original names.
						if (wbWebBook.QueryClient.TryGetWithMember(wbConnection, uniqueNames[i], out uniqueName))
						{
							knownHierarchies.Add(fullPaths[i]);
							knownMembers.Add(uniqueName);
						}
						else
						{
							unknownHierarchies.Add(fullPaths[i]);
							unknownMembers.Add(uniqueNames[i]);
						}
					}

					return GetCellCoordinateJson(wbWebBook, cell.Value, knownHierarchies, knownMembers, new[] {
						Tuple.Create(Axes.Columns, (IEnumerable<string>)unknownHierarchies, (IEnumerable<string>)unknownMembers)
					});
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(GetFormulaCubeCell));
					throw;
				}
			}
		}

		/// <summary>
		/// Filter coordinates are the report's page dimensions, paired with the filter members from
		/// the data engine. Each axis's own dimension names are paired with the members passed in.
		/// </summary>
		private string GetReportCoordinateJson(Workbook book, Report rep, object value, IEnumerable<Tuple<Axes, IEnumerable<string>>> axismembers)
		{
			List<List<string>> where;
			using(new UnknownElementReader(book.ReadCustomXml))
#pragma warning disable CS0618 // Type or member is obsolete
				where = DataEngine.GetFilterMembers(rep);
#pragma warning restore CS0618 // Type or member is obsolete
			List<Tuple<Axes, IEnumerable<string>, IEnumerable<string>>> axis = new List<Tuple<Axes, IEnumerable<string>, IEnumerable<string>>>();

			return GetCellCoordinateJson(book, value,
											rep.Axes[Axes.Pages].Dimensions.Select(h => h.UniqueName),
											where,
											axismembers.Select(t => Tuple.Create(t.Item1, rep.Axes[t.Item1].Dimensions.Select(h => h.UniqueName), t.Item2)));
		}

		/// <summary>
		/// Produces {"value":…, "coordinates":[where, axisN…]}, where N is the integer value of the
		/// Axes member. Each axis member is wrapped in a one-element array so every entry carries a
		/// member list.
		/// </summary>
		private string GetCellCoordinateJson(Workbook book, object value, IEnumerable<string> wherehiers, IEnumerable<IEnumerable<string>> wheremembers,
											IEnumerable<Tuple<Axes, IEnumerable<string>, IEnumerable<string>>> axismembers)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(@"{");
			sb.Append(JavaScript.WriteJson("value", value));
			sb.Append(", \"coordinates\":[");
			sb.Append(WriteAxis("where", wherehiers, wheremembers));
			
			foreach (var t in axismembers)
			{
				sb.Append(",");
				sb.Append(WriteAxis("axis" + ((int) t.Item1).ToString(), t.Item2, t.Item3.Select(m => new []{m})));
			}

			sb.Append("]");
			sb.Append("}");

			return sb.ToString();

		}

		/// <summary>
		/// Pairs hierarchies with member lists by position using Zip, so extras on the longer side
		/// are dropped. For example, three hierarchies with two member lists give two entries.
		/// </summary>
		private string WriteAxis(string name, IEnumerable<string> hiers, IEnumerable<IEnumerable<string>> mems)
		{
			StringBuilder sb = new StringBuilder();
			var t = hiers.Zip(mems, (h, m) => Tuple.Create(h, m));
			sb.Append("{" + JavaScript.WriteJson("axis", name) + "," + JavaScript.WriteJsonPropStart("hierarchies") + "[");
			string comma = "";
			foreach (var s in t)
			{
				sb.Append(comma + "{" + JavaScript.WriteJson("uniqueName", s.Item1) + "," + JavaScript.WriteJson("members", s.Item2) + "}");
				comma = ",";
			}

			sb.Append("]}");

			return sb.ToString();
		}

		/// <summary>
		/// Used by the breakout operations. A missing tab reports expiry and then throws, and the
		/// breakout operations log that exception and return null. It returns the book's DPI and
		/// render mode for the new workbook.
		/// </summary>
		private void SetUpForQuickBreakout(ClientStatus cs, out int dpi, out Browser.RenderModes rm)
		{
			if (!OpenWorkbooks.TryGetValue(cs.TabID, out m_Workbook))
			{
				ReportSessionExpiredEx(cs.TabID, cs.ReportPath);
				throw new Exception();
			}

			m_CurrentCulture = m_Workbook.Book.CurrentCulture;
			dpi = m_Workbook.Book.WindowInfo.Dpi;
			rm = m_Workbook.RenderMode;
			m_Renderer = new WebRendererQuickBreakout(this);
		}

		/// <summary>
		/// Builds a new book holding only the breakout grid, copies number format, cell styles and
		/// session calculations from the source, renders it and returns only the html. m_Workbook
		/// is replaced by this workbook, which is not added to OpenWorkbooks, so it lives for this
		/// request only.
		/// </summary>
		private string RenderGridAsBreakoutReport(ClientStatus cs, int dpi, Browser.RenderModes rm, Grid grd, string NumberFormat)
		{
			var conn = grd.Report.Connection;
			//From DataBreakout from Menu.cs
			var arealConnectionSessionID = conn.SessionID;
			//from what we did in QueryToMenuHelp prepareWorkbookFromQuery()
			m_Renderer.Book = WorkbookCreator
				.CreateNewBookWithGrid(this, dpi, grd);
			// The session ID captured before the new book was created is written to both the
			// source connection and the new book's connections.
			m_Renderer.Book.Connections.SessionID = conn.SessionID = arealConnectionSessionID;

			//From RenderControl
			Workbook rconBookWithProcessedQuery = m_Workbook.Book;
			Worksheet wwwsSheetWithProcessedQuery = rconBookWithProcessedQuery.GetFormatSheet();

			WebSheet wwwsRenderSheet = (WebSheet)m_Renderer.Book.GetFormatSheet();
			//update number format to what was passed.
			if (!string.IsNullOrEmpty(NumberFormat))
				m_Renderer.Book.GridFormats.GetCellFormatRange(GridFormatType.Data).NumberFormat = NumberFormat;

			//Copy all of the formats across from that book to this one
			// Just need to copy for cells defined in sheet, so don't need to copy for entire sheet columns/rows
			WebCellInfo ciWebInfo;
			foreach (var kvpCell in wwwsSheetWithProcessedQuery.CellGrid)
			{
				// Only cells that exist in both sheets receive the source style.
				if (CellGrid.TryGetValue(wwwsRenderSheet.CellGrid, kvpCell.Key, out ciWebInfo))
					ciWebInfo.Style = ((WebCellInfo)kvpCell.Value).Style;
			}

			//Copy Calculations
			var sessionCalcs = m_Workbook.Book.SessionCalculations[grd.Report.Connection];

			if ((sessionCalcs != null) && sessionCalcs.Any())
			{
				// The copied calculations are tied to the new book's first connection, then
				// calculations are run and aliases rebuilt so the grid can use them.
				var calcs = new SessionCalculationCollection(m_Renderer.Book.Connections.First());
				m_Renderer.Book.SessionCalculations.Add(calcs);
				foreach (var scalc in sessionCalcs)
					calcs.Add(scalc);

				DataEngine.RunCalculations(m_Renderer.Book.Connections, m_Renderer.Book.SessionCalculations);
				DataEngine.RebuildAliases(m_Renderer.Book.Connections, TalmeVio.Data.Alias.RebuildOptions.DontValidateObjects);
			}

			//From RenderControl
			var wbController = new WebBookController(m_Renderer.Book);
			m_Renderer.Book.WindowInfo.Dpi = dpi;
			m_Workbook = new MvcWorkbook(wbController);
			m_Workbook.RenderMode = rm;
			var res = RenderReport(m_Renderer, m_Workbook, cs, false, out string html, out string slicerPaneHtml, out string css, out object json);
			return html;
		}


		/// <summary>
		/// Replaces the definition's selections with one selection relative to the current member.
		/// SelectionType is cast directly to MemberSelectionType, and Offset is passed through.
		/// </summary>
		private void SetupBreakoutDefinition(BreakoutDefinition def, String Hierarchy, Int32 SelectionType, Int32 Offset, bool DoTop, bool ExcludeZero, Int32 Count)
		{
			var memsel = new MemberSelection(new CurrentMember(), (MemberSelectionType)SelectionType, Offset);
			def.Count = Count;
			def.DoTop = DoTop;
			def.ExcludeZero = ExcludeZero;
			def.HierarchyUniqueName = Hierarchy;

			def.MemberSelections.Clear();
			def.MemberSelections.Add(memsel);
		}

		/// <summary>
		/// Sets Quick Breakout Properties that end up being passed to the QueryTable
		/// </summary>
		[OperationContract]
		public void SetQuickBreakoutDef(string clientStatus, Guid ItemGuid, String Hierarchy, Int32 SelectionType, Int32 Offset, bool DoTop, bool ExcludeZero, Int32 Count)
		{
			using (BeginRequest())
			{
				try
				{
					ClientStatus cs = new ClientStatus();
					cs.Xml = clientStatus;
					if (!OpenWorkbooks.TryGetValue(cs.TabID, out MvcWorkbook report))
					{
						ReportSessionExpiredEx(cs.TabID, cs.ReportPath);
						throw new Exception();
					}
					// ItemGuid may name a grid or a small multiple chart. A grid's definition is
					// used when both exist.
					var grd = report.Book.GetGrid(ItemGuid);
					var smallMultiple = report.Book.FindSmallMultipleChart(ItemGuid);

					var def = grd?.QuickBreakoutDef ?? smallMultiple?.QuickBreakoutDef;
					SetupBreakoutDefinition(def, Hierarchy, SelectionType, Offset, DoTop, ExcludeZero, Count);
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(SetQuickBreakoutDef));
					throw;
				}
			}
		}


		/// <summary>
		/// Create a new workbook based on the current breakout Def and return its HTML
		/// </summary>
		[OperationContract]
		public string GridQuickBreakout(string clientStatus, Guid GridID, int X, int Y)
		{
			// Breakout operations return null on any failure after logging. A LoggedException is
			// logged as it is, and any other exception is wrapped first.
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus cs = new ClientStatus();
						cs.Xml = clientStatus;
						SetUpForQuickBreakout(cs, out int dpi, out Browser.RenderModes rm);

						using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
						{
							//Get the Breakout Grid
							var grd = Dispatcher.BreakoutGridQuick(DataEngine, m_Workbook.Controller, GridID, X, Y);
							// The number format is read before the call replaces m_Workbook,
							// because C# evaluates arguments first. It therefore comes from the
							// source book's active sheet at the grid offset.
							return RenderGridAsBreakoutReport(cs, dpi, rm, grd, GetNumberFormat(m_Workbook.Book, GridID, X, Y));
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GridQuickBreakout));
						throw;
					}
				}
			}
			catch (LoggedException le)
			{
				le.LogException();
				return null;
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
				return null;
			}
		}
		/// <summary>
		/// Create a new workbook based on the current breakout Def and return its HTML
		/// </summary>
		[OperationContract]
		public string GridCustomQuickBreakout(string clientStatus, Guid GridID, int X, int Y, String Hierarchy, Int32 SelectionType, Int32 Offset, bool DoTop, bool ExcludeZero, Int32 Count)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus cs = new ClientStatus();
						cs.Xml = clientStatus;
						SetUpForQuickBreakout(cs, out int dpi, out Browser.RenderModes rm);

						using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
						{
							// A custom breakout builds a new definition from the arguments,
							// leaving the grid's stored definition unchanged.
							BreakoutDefinition def = new BreakoutDefinition();
							SetupBreakoutDefinition(def, Hierarchy, SelectionType, Offset, DoTop, ExcludeZero, Count);
							//Get the Breakout Grid
							var grd = Dispatcher.BreakoutGridQuick(DataEngine, m_Workbook.Controller, GridID, X, Y, def);
							return RenderGridAsBreakoutReport(cs, dpi, rm, grd, GetNumberFormat(m_Workbook.Book, GridID, X, Y));
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GridCustomQuickBreakout));
						throw;
					}
				}
			}
			catch (LoggedException le)
			{
				le.LogException();
				return null;
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
				return null;
			}
		}

		/// <summary>
		/// Create a new workbook based on the current breakout Def and return its HTML
		/// </summary>
		[OperationContract]
		public string FormulaQuickBreakout(string clientStatus, int x, int y, String Hierarchy, Int32 SelectionType, Int32 Offset, bool DoTop, bool ExcludeZero, Int32 Count)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus cs = new ClientStatus();
						cs.Xml = clientStatus;
						SetUpForQuickBreakout(cs, out int dpi, out Browser.RenderModes rm);

						using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
						{
							BreakoutDefinition def = new BreakoutDefinition();
							SetupBreakoutDefinition(def, Hierarchy, SelectionType, Offset, DoTop, ExcludeZero, Count);

							//Get the Breakout Grid
							var grd = Dispatcher.FormulaBreakout(DataEngine, m_Workbook.Controller, x, y, def);
							return RenderGridAsBreakoutReport(cs, dpi, rm, grd, GetNumberFormat(m_Workbook.Book, x, y));
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(FormulaQuickBreakout));
						throw;
					}
				}
			}
			catch (LoggedException le)
			{
				le.LogException();
				return null;
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
				return null;
			}
		}

		/// <summary>
		/// Returns [title, html] for the client's ViewportPopupID, both null when no viewport
		/// matches. An unknown tab returns null instead of a session-expired reply.
		/// </summary>
		[OperationContract]
		public string[] ViewportPopup(string clientStatus)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						ClientStatus ws = new ClientStatus();
						ws.Xml = clientStatus;

						if (!OpenWorkbooks.TryGetValue(ws.TabID, out m_Workbook))
							return null;

						RenderViewport(m_Workbook, ws.ViewportPopupID, out string title, out string html);
						return new string[] { title, html };
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(ViewportPopup));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
		}

		/// <summary>
		/// Applies parameters to an open workbook without rendering, and returns "" on success.
		/// </summary>
		[OperationContract]
		public string SetParameters(Guid TabID, string[] ParameterNames, object?[]?[]? ParameterValues)
		{
			try
			{

				using (BeginRequest())
				{
					try
					{
						if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
							return ReportSessionExpired(TabID, null);

						ApplyParameters(m_Workbook, ParameterNames, ParameterValues, false);
						return "";
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(SetParameters));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		/// <summary>
		/// Evaluates address against the active sheet, prepares only the range's sheet, and returns
		/// the values as a two-dimensional array. A single value is wrapped in a 1×1 array, and an
		/// unresolved address writes null.
		/// </summary>
		[OperationContract]
		public string GetCellValues(Guid TabID, string address)
		{
			try
			{
				
				using (BeginRequest())
				{
					try
					{
						if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
							return ReportSessionExpired(TabID, null);

						object[,] values = null;
						var range = m_Workbook.Book.ActiveWorksheet.EvaluateRange(address);
						if (range != null)
						{
							HashSet<string> sheets = new();
							sheets.Add(range.Worksheet.Name);
							m_Renderer = new WebRenderer(this);
							m_Renderer.Book = m_Workbook.Book;
							using (AddBookLogging(_requestTimer))
							{
								PrepareReport(m_Renderer, m_Workbook, sheets);
							}
							var vals = range.Value;
							values = vals as object[,];
							if (values == null)
							{
								values = new object[1, 1];
								values[0, 0] = vals;
							}
						}
						return TalmeVio.JavaScript.WriteObject(values);
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GetCellValues));
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				HandleException(ex, out ex, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw ex;
			}
		}

		/// <summary>
		/// X and Y are offsets from the grid's data origin, and Cells takes row first. For example,
		/// origin (2,4) with X=1 and Y=3 reads Cells[7,3].
		/// </summary>
		private string GetNumberFormat(TalmeVio.Web.Mvc.Model.WebBook webBook, Guid GridID, int X, int Y)
		{
			//Get the Position in the sheet relative to the data position
			var posSheet = webBook.ActiveWorksheet.Grids[GridID].GetDataOrigin();
			return webBook.ActiveWorksheet.Cells[posSheet.Y + Y, posSheet.X + X].NumberFormat;
		}

		private string GetNumberFormat(TalmeVio.Web.Mvc.Model.WebBook webBook, int X, int Y)
		{
			return webBook.ActiveWorksheet.Cells[Y, X].NumberFormat;
		}

		/// <summary>
		/// Calls the public GetCurrentUrlWithParameters, which opens its own BeginRequest inside
		/// the caller's. An expired tab or error yields that method's reply with the name suffix
		/// appended.
		/// </summary>
		private string GetCurrentUrlWithParametersAndName(Guid TabID, string ReportPath, String Name)
		{
			return GetCurrentUrlWithParameters(TabID,ReportPath) + "&XL3ReportName=" + HttpUtility.UrlEncode(Name);
		}

		/// <summary>
		/// Builds the file path with parameters and the report name. For example, "/a/b.xlsx" with
		/// parameters "x=1" gives "/a/b.xlsx?x=1&amp;XL3ReportName=…". Without parameters, the name
		/// follows "?" directly.
		/// </summary>
		private string GetSharePointUrlWithParametersAndName(Guid TabID, string ReportPath, String Name)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
							return ReportSessionExpired(TabID, ReportPath);

						var wbWebBook = m_Workbook.Book;
						string pars = wbWebBook.GetReportUrlParameters();
						string path = wbWebBook.FilePath;
						string separator = "?";
						if (!string.IsNullOrEmpty(pars))
						{
							path = path + separator + pars;
							separator = "&";
						}

						path = path + separator + "XL3ReportName=" + HttpUtility.UrlEncode(Name);

						return path;
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GetSharePointUrlWithParametersAndName));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		[OperationContract]
		public string GetCurrentUrlWithParameters(Guid TabID, string ReportPath)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
							return ReportSessionExpired(TabID, ReportPath);

						return GetCurrentReloadUrl();
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GetCurrentUrlWithParameters));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		/// <summary>
		/// The reload URL points at ShowReport.aspx with the report path and current parameters as
		/// the rep value.
		/// </summary>
		private string GetCurrentReloadUrl()
		{
			WebBook wbWebBook = m_Workbook.Book;
			return TalmeVio.Web.Path.CombinePath(ApplicationUrl, "/WebForm/ShowReport.aspx") + "?rep=" + wbWebBook.GetReportUrlPathWithParameters();
		}

		private string GetLoadUrl()
		{
			WebBook wbWebBook = m_Workbook.Book;
			return TalmeVio.Web.Path.CombinePath(ApplicationUrl, "/WebForm/ShowReport.aspx") + "?rep=" + wbWebBook.GetReportUrlPath();
		}

		/// <summary>
		/// The Google redirect is used as the state value for checking credentials and building the
		/// sign-in redirect.
		/// </summary>
		private string GetGoogleAuthState() => TalmeVio.Web.Site.Data.Authentication.Redirect;

		[OperationContract]
		public string SaveCurrentUrlWithParameters(Guid TabID, string ReportPath, string Name, string Folder)
		{
			try
			{
				using (BeginRequest())
				{
					try
					{
						string url = GetCurrentUrlWithParametersAndName(TabID, ReportPath, Name);
						// When Folder names a .url file, the URL is saved in that file's folder
						// instead. For example, "Reports/Old.url" becomes "Reports". The extension
						// check ignores case.
						if (VirtualPathUtility.GetExtension(Folder).ToLower() == ".url" && Folder.Contains('/'))
							Folder = Folder.Substring(0, Folder.LastIndexOf('/'));

						UrlFile fl = new UrlFile();
						fl.Name = Name;
						fl.Url= url;
						fl.DatePublished = DateTime.Now;
						fl.PublishedBy = UserData.DisplayName;
						return new TalmeVio.Web.Repository.Repository().AddUrl(Folder, fl);
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(SaveCurrentUrlWithParameters));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		/// <summary>
		/// Returns {"name", "path", "files":{extension: base64}} with one file: a repository zip
		/// produced by dispatching SaveToRepository, or the UTF-8 bytes of a link URL. Other
		/// formats throw NotImplementedException. This operation opens no BeginRequest scope of its
		/// own.
		/// </summary>
		[OperationContract]
		public string SaveToByteArray(Guid TabID, string format, string name, string description, string path)
		{
			if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
				return ReportSessionExpired(TabID, null);

			FileFormats frmt = FileFormat.GetFileFormat(format);
			Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
			
			switch (frmt)
			{
				case FileFormats.WorkbookZip:
					// Each zip gets a new Guid name under __preview__, so concurrent saves do not
					// share a path.
					string previewpath = "__preview__/" + Guid.NewGuid().ToString() + ".zip";
					
					List<string> iParameterNames = new List<string>();
					List<string> iParameterValues = new List<string>();
					iParameterNames.Add("_Mode");
					iParameterValues.Add("SharePoint");
					iParameterNames.Add("_PubName");
					iParameterValues.Add(name);
					iParameterNames.Add("_PubDesc");
					iParameterValues.Add(description);
					iParameterNames.Add("_PubPath");
					iParameterValues.Add(previewpath);

					var sDownLoad = Dispatcher.CreateForRepository(new DispatcherParameters(this, OpenWorkbooks, m_Workbook, m_Renderer, DataEngine,
						 "SaveToRepository", UserData, iParameterNames.ToArray(), iParameterValues.ToArray()));

					files.Add(FileFormat.GetFileExtension(FileFormats.WorkbookZip), sDownLoad);
					break;
				case FileFormats.SharepointLink:
					//Don't save the workbook in SharePoint
					string url = GetSharePointUrlWithParametersAndName(TabID, path, name);
					var file = Encoding.UTF8.GetBytes(url);
					files.Add(FileFormat.GetFileExtension(FileFormats.SharepointLink), file);
					break;
				default:
					throw new NotImplementedException("Unknown format " + format);
			}

			//Create an array of name-value pairs of file names and their respective data as base64 strings
			StringBuilder b = new StringBuilder();
			b.Append("{");
			b.Append("\"name\":" + name.EscapeString(true));
			b.Append(",\"path\":" + path.EscapeString(true));
			b.Append(",\"files\":{");
			string sep = "";
			foreach (var kvp in files)
			{
				b.Append(sep + "\"" + kvp.Key + "\":\"" + Convert.ToBase64String(kvp.Value) + "\"");
				sep = ",";
			}
			b.Append("}");
			b.Append("}");
			return b.ToString();
		}

		/// <summary>
		/// Builds the dispatch parameters during the request and queues the controller dispatch as
		/// ASP.NET background work. It returns "" at once, so the dispatch can run after this
		/// method's using scopes have been disposed.
		/// </summary>
		[OperationContract]
		public string BeginAsync(Guid TabID, string ServerEvent, string[] Names, string[] Values)
		{
			using (BeginRequest())
			{
				try
				{
					if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
						return ReportSessionExpired(TabID, null);

					using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this))
					{
						var param = new DispatcherParameters(this, OpenWorkbooks, m_Workbook, m_Renderer, DataEngine, ServerEvent, UserData, Names, Values);

						HostingEnvironment.QueueBackgroundWorkItem(ct =>
						{
							Dispatcher.DispatchEventToController(param);
						});
					}
					return "";
				}
				catch (Exception ex)
				{
					HandleExceptionInRequest(ex, nameof(BeginAsync));
					throw;
				}
			}
		}

		/// <summary>
		/// Returns the picklist for a grid cell from the controller. An unknown tab returns the
		/// object form of the session-expired reply.
		/// </summary>
		[OperationContract]
		public object[] GetGridPicklistValues(Guid TabID, Guid GridID, int x, int y)
		{
			try
			{

				using (BeginRequest())
				{
					try
					{
						if (!OpenWorkbooks.TryGetValue(TabID, out m_Workbook))
							return ReportSessionExpiredEx(TabID, null);

						using (RendererEventHelper.AttachRendererEventHelper(m_Workbook, null, this))
						{
							return m_Workbook.Controller.GetGridPicklistValues(GridID, x, y);
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GetGridPicklistValues));
						throw;
					}
				}
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return resultOnErrorWeb;
				throw e;
			}
		}

		/// <summary>
		/// parameters[0] selects the function, and only "LordanorSignalRConfig" is handled. The
		/// remaining entries are serialised connections, restored with the user's stored passwords.
		/// The first Lordanor connection is asked for its SignalR configuration, and with none the
		/// result is JSON null. Any other name throws ArgumentException.
		/// </summary>
		[OperationContract]
		public string GetObject(object[] parameters)
		{
			try
			{
				object result = null;
				using (BeginRequest())
				{
					try
					{

						string fname = (string)parameters[0];
						switch (fname)
						{
							case "LordanorSignalRConfig":
								{
									//Does this workbook have a Lordanor data connection
									var conn = parameters
										.Skip(1)
										.Select(parameter => ((string)parameter).Deserialise(this, UserPasswords))
										.Where(c => c.Type.IsLordanor())
										.FirstOrDefault();

									if (conn!=null)
										result = DataEngine.GetObject(conn, "SignalRConfig");
									break;
								}
							default:
								throw new ArgumentException("Invalid method " + fname);
						}
					}
					catch (Exception ex)
					{
						HandleExceptionInRequest(ex, nameof(GetObject));
						throw;
					}
				}

				return JsonConvert.SerializeObject(result);
			}
			catch (Exception e)
			{
				HandleException(e, out e, out var resultOnErrorWeb);
				if (resultOnErrorWeb != null)
					return "EXCEPTION";
				throw e;
			}
		}

		/// <summary>
		/// Gives the dispatcher named string arguments from the parallel Names and Values arrays
		/// received from the client.
		/// </summary>
		private class DispatcherParameters : DispatcherParametersBase
		{
			private readonly string[] m_Names;
			private readonly string[] m_Values;

			public DispatcherParameters(IExtensionContext ExtensionContext, DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks, MvcWorkbook Report, TalmeVio.Web.Mvc.View.IRenderer Renderer, DataEngine DataEngine, 
					string ServerEvent, UserData UserData, string[] Names, string[] Values)
							: base(ExtensionContext, OpenWorkbooks, Report, Renderer, DataEngine, ServerEvent, UserData)
			{
				m_Names = Names;
				m_Values = Values;
			}

			/// <summary>
			/// Returns the value of the first matching name, or null. For example, Names ["a","b"]
			/// with Values ["1","2"] gives "2" for "b".
			/// </summary>
			protected override string FindString(string Name) {
				for (int i = 0; i < m_Names.Length; i++)
					if (m_Names[i] == Name)
						return m_Values[i];
				return null;
			}
		}
	}
}
