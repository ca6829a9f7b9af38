/*
 * Prepares a loaded workbook for web use and maps its data connections, working on the shared
 * Book, the HTTP session and AppSettings. External sources are refreshed, and the first
 * authentication failure sends the user to an authentication page. Excel files are checked for
 * whole-row or whole-column used ranges, image print flags and functions that need another formula
 * form. MapConnections and UnMapConnections are meant to be paired. Proxy connections keep their
 * pre-mapping XML in the "XL3_PROXY_CONN_XML" property, and RestoreProxyConnections reads it back
 * and clears it. CheckInvalidFunctions ends by writing the SSG formulas, and
 * SetInvalidFormulaeToExcel puts the stored Excel formulas back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Web.SessionState;
using System.Xml;
using DotNetBrowser;
using SpreadsheetGear;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Controller.Lordanor;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Proxy;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Model.Widgets;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.Widgets;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Xml.Serialization;
using Worksheet = TalmeVio.Model.Worksheet;
using Connection = TalmeVio.Data.Connection;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Web.Mvc.View
{
	public partial class WebRendererWS : IRendererWS
	{
		/// <summary>
		/// Refreshes every external source in Book. Sources that fail with an
		/// AuthenticationException are collected by the UpdateSourceFailed handler, and the first
		/// one leads to a redirect for authentication. Any other failure propagates to the caller.
		/// </summary>
		private void ResolveExternalSources()
		{
			if (Book.ExternalSources.Count == 0)
			{
				return;
			}

			// The Active Directory helper is resolved from the service provider so the controller
			// can authenticate against the sources.
			var controller = new ExternalSourceController(Book, true)
			{
				ADAuthentication = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>()
			};

			// This list is filled by the event handler while UpdateSources runs, and it is read
			// only after the task has finished.
			var authExs = new List<ValueTuple<ExternalSource, Exception>>();

			controller.UpdateSourceFailed += (_, args) =>
			{
				var ex = args.Data.Item2.FindException<AuthenticationException>();

				if (ex != null)
				{
					authExs.Add(args.Data);
				}
			};

			// Stores the source key and the auth request in session for the authentication page.
			// The redirect passes true, so the current response is ended.
			void HandleAuthException(ValueTuple<ExternalSource, Exception> authEx)
			{
				var authRequest = CreateAuthRequest(authEx.Item1);
				Context.Session["ExternalSourceKey"] = authEx.Item1.Key;
				Context.Session["AuthRequest"] = authRequest;
				Context.Response.Redirect("/External/Authenticate", true);
			}

			try
			{
				// Blocking on Result wraps task failures in an AggregateException, so the first
				// catch filters for a nested AuthenticationException.
				_ = controller.UpdateSources().Result;
			}
			catch (AggregateException ex) when (ex.FindException<AuthenticationException>() != null)
			{
				// If the handler captured no source, there is nothing to authenticate against, so
				// the exception is rethrown. Otherwise only the first captured source is handled.
				if (authExs.Count == 0)
				{
					throw;
				}

				HandleAuthException(authExs[0]);
			}
			catch (AuthenticationException)
			{
				// This covers an AuthenticationException that arrives unwrapped, with the same
				// rule as the aggregate case.
				if (authExs.Count == 0)
				{
					throw;
				}

				HandleAuthException(authExs[0]);
			}
		}

		/// <summary>
		/// Builds the request from the source's SharePoint site collection and its web-relative
		/// area URL, passing null for the other two arguments.
		/// </summary>
		private AuthenticationRequest CreateAuthRequest(ExternalSource src)
		{
			var authentication = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
			var (siteCollection, webRelativeAreaUrl) = ExternalSourceController.GetSharepointInfo(src);
			return authentication.CreateAuthRequest(siteCollection, null, new[] { webRelativeAreaUrl }, null);
		}

		private void StoreLoadInfo()
		{
			// Recomputes the bounding rectangle of each floating web object on every sheet. The
			// casts require every worksheet to be a WebSheet.
			Book.Worksheets.Cast<WebSheet>().SelectMany(ws => ws.FloatingWebObjects).Cast<IFloatingWebObject>().ForEach(fo => fo.UpdateBoundingRectangle());
		}

		/// <summary>
		/// Only pivot databases whose data source is a range container are checked. The change
		/// callback given to VariableComparer does nothing.
		/// </summary>
		private void StoreVariableValues()
		{
			foreach (var db in Book.PivotDatabases)
			{
				if (db.DataSource is IRangeContainer container)
				{
					var varChanger = new VariableComparer(Book, null, () => { });
					varChanger.CheckForChange(container);
				}
			}
		}

		/// <summary>
		/// The steps run in this order: used range, then images, then invalid functions. The last
		/// step also switches cell formulas to their SSG form.
		/// </summary>
		private void CheckExcelFile(LoadOptions options)
		{
			CheckUsedRange(options);
			CheckImages();
			CheckInvalidFunctions();
		}

		private void CheckTalmeVioFile()
		{
			var versionController = new VersionController(Book);
			versionController.CheckForUpgrade();
		}

		/// <summary>
		/// Inspects each sheet's used-range address. Letters with no digits (for example "A:C")
		/// means whole columns, and no letters (for example "1:5") means whole rows. Either case
		/// throws unless options.AllowLargeUsedRange is true.
		/// </summary>
		private void CheckUsedRange(LoadOptions options)
		{
			foreach (TalmeVio.Model.Worksheet worksheet in Book.Worksheets)
			{
				string usedRangeAddress = worksheet.UsedRange.GetAddress();
				bool checkedCol = Regex.IsMatch(usedRangeAddress, "[A-Z]");
				bool checkedRow = Regex.IsMatch(usedRangeAddress, "[0-9]");

				if (checkedCol && checkedRow == false)
				{
					if (options.AllowLargeUsedRange == false)
					{
						throw new Exception("Used range is entire column so could not be displayed.\n\nFound on sheet '" + worksheet.Name + "'\nPlease check the workbook and republish.\nCommon causes are merged cells and extended formatting.");
					}
				}
				else if (checkedCol == false)
				{
					if (options.AllowLargeUsedRange == false)
					{
						throw new Exception("Used range is entire row so could not be displayed.\n\nFound on sheet '" + worksheet.Name + "'\nPlease check the workbook and republish.\nCommon causes are merged cells and extended formatting.");
					}
				}
			}
		}

		private void CheckImages()
		{
			// Print settings are copied only when the book permits UsePrintObjectSettings.
			if (Book.Permissions.IsPermissionAllowed(BookPermissions.UsePrintObjectSettings) == false)
			{
				return;
			}

			foreach (TalmeVio.Web.Mvc.Model.WebSheet sheet in Book.Worksheets)
			{
				var sgWorksheet = sheet.Worksheet;
				foreach (var image in sheet.Images)
				{
					// The SpreadsheetGear shape is matched by the image name. Images with no
					// matching shape are skipped.
					var drawing = sgWorksheet.Shapes[image.Name];
					if (drawing != null)
					{
						drawing.PrintObject = image.PrintObject;
					}
				}
			}
		}

		/// <summary>
		/// Expands a placeholder _xlfn.SINGLE entry into one entry per cell, then writes SSG
		/// formulas into the cells.
		/// </summary>
		private void CheckInvalidFunctions()
		{
			foreach (WebSheet sheet in Book.WebSheets)
			{
				var xlfnSingles = sheet.Functions.OfType<_xlfnSingle>().ToArray();

				// A single _xlfn.SINGLE function with Row == -1 and Column == -1 stands for the _xlfn.SINGLE cells,
				// so one function is added for each cell found
				bool bIsWorkAroundForMultipleSingleFunctions = xlfnSingles.Length == 1;
				if (bIsWorkAroundForMultipleSingleFunctions)
				{
					var xlfnSingle = xlfnSingles[0];
					if (xlfnSingle.Row == -1 && xlfnSingle.Column == -1)
					{
						// Searches formulas for the text as a part match, row by row.
						var withXlfnSingle = sheet.Cells.FindAll("_xlfn.SINGLE", null, TalmeVio.Model.FindLookIn.Formulas, TalmeVio.Model.LookAt.Part, TalmeVio.Model.SearchOrder.ByRows);
						foreach (var range in withXlfnSingle)
						{
							// For example, a cell with "=_xlfn.SINGLE(A1)" gets SsgFormula
							// "=(A1)". The replace ignores case. The placeholder stays in the list
							// but is skipped later because its row and column are -1.
							var newXlfnSingle = new _xlfnSingle()
							{
								Row = range.Row,
								Column = range.Column,
								Formula = range.Formula,
								SsgFormula = range.Formula.Replace("_xlfn.SINGLE", "", StringComparison.OrdinalIgnoreCase)
							};
							sheet.Functions.Add(newXlfnSingle);
						}
					}
				}
			}

			SetInvalidFormulaeToSsg();
		}

		private void SetInvalidFormulaeToSsg()
		{
			SetInvalidFormulaeToSsgOrExcel(true);
		}

		private void SetInvalidFormulaeToExcel()
		{
			SetInvalidFormulaeToSsgOrExcel(false);
		}

		/// <summary>
		/// Writes each in-cell function's SsgFormula when toSsg is true, and otherwise writes its
		/// Formula, so the two wrappers switch between the forms.
		/// </summary>
		private void SetInvalidFormulaeToSsgOrExcel(bool toSsg)
		{
			// Entries with a negative row or column, such as the _xlfn.SINGLE placeholder, have no
			// cell and are excluded.
			var IsInvalidInCellFunc = new Func<FunctionInvalidInSsg, bool>(f => f.Row > -1 && f.Column > -1);

			foreach (WebSheet sheet in Book.WebSheets)
			{
				var functionCells = sheet.Functions.OfType<FunctionInvalidInSsg>().Where(IsInvalidInCellFunc);
				foreach (var function in functionCells)
				{
					sheet.Cells[function.Row, function.Column].Formula = toSsg ? function.SsgFormula : function.Formula;
				}
			}
		}

		private void AttachExtensions()
		{
			foreach (Worksheet sheet in Book.Worksheets)
			{
				foreach (WidgetContainer wc in sheet.WidgetContainers)
				{
					// Each container gets a new widget instance created by the factory entry
					// registered for its WidgetTypeGuid.
					wc.Widget = (IWidget) WidgetFactory.Instance.Widgets[wc.WidgetTypeGuid].CreateWidget(wc.WidgetTypeGuid);
				}
			}
		}

		private void SetupConnectionProps()
		{
			foreach (var connection in Book.Connections)
			{
				// Tags every connection with the book's Guid as text.
				connection.Properties["XL3_CONTAINER_GUID"] = Book.Guid.ToString();
			}
		}

		/// <summary>
		/// Renders a preview and scales it to a quarter of each side (800x600 becomes 200x150),
		/// then saves it as PNG. Any failure is logged and replaced by a text image. The upload to
		/// path happens in both cases.
		/// </summary>
		public void GeneratePreviewImage(string path, IExtensionContext extContext)
		{
			byte[] imageData;
			try
			{
				var wbRenderer = new WebRenderer(extContext) { Book = Book };

				// Cell-grid synchronisation stays active only while the image is produced, and it
				// is undone when the using block disposes it.
				using (Book.Worksheets.SynchroniseCellGrids(true))
				using (var imageOrig = wbRenderer.GetPreviewImage())
				using (var image = imageOrig.Resize(new Size(imageOrig.Width/4, imageOrig.Height/4)))
				using (var stream = new MemoryStream())
				{
					image.Save(stream, ImageFormat.Png);

					imageData = stream.ToArray();
				}

			}
			catch (Exception e)
			{
				var le = new LoggedException(e);
				le.LogException();

				imageData = GetNoPreviewImage();
			}
			
			var rep = new Repository.Repository();
			rep.UploadPreviewImage(path, imageData);
		}

		/// <summary>
		/// Draws "No preview available" as a PNG.
		/// </summary>
		private static byte[] GetNoPreviewImage()
		{
			string text = "No preview available";

			using (var font = new Font("Arial", 20))
			using (var imageGrab = new Bitmap(1, 1))
			using (var g = Graphics.FromImage(imageGrab))
			{
				// A 1x1 bitmap provides a Graphics object only to measure the text. The real
				// bitmap adds 10 pixels, and drawing at (5,5) leaves a 5-pixel margin on each
				// side.
				var size = g.MeasureString(text, font);
				using (var image = new Bitmap((int) size.Width + 10, (int) size.Height + 10))
				using (var graphics = Graphics.FromImage(image))
				using (var stream = new MemoryStream())
				{
					graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
					graphics.DrawString(text, font, Brushes.Black, 5, 5);
					image.Save(stream, ImageFormat.Png);

					return stream.ToArray();
				}
			}
		}

		/// <summary>
		/// Each connection is updated on its own. A failure is logged and does not stop the
		/// remaining connections.
		/// </summary>
		private void UpdateConnections()
		{
			foreach (var connection in Book.Connections)
			{
				try
				{
					UpdateConnection(connection);
				}
				catch (Exception ex)
				{
					var le = new LoggedException(ex);
					le.LogException();
				}
			}
		}

		private void UpdateConnection(Connection connection)
		{
			// Web repository connections fetch their XML from SharePoint when
			// XL3_WEB_CONNECTION_SHAREPOINT is "1", and otherwise from the repository by path.
			// Such connections return early and skip the tenant update.
			if (connection.Properties.TryGetValue("XL3_CONNECTION_TYPE", out string connectionTypeValue) && connectionTypeValue == "webrepository")
			{
				string xml;
				if (connection.Properties.TryGetValue("XL3_WEB_CONNECTION_SHAREPOINT", out string sp)
				    && sp == "1")
				{
					// SP
					var controller = new SharepointController();
					string serverIP = connection.Properties["XL3_WEB_CONNECTION_SERVER"];
					string filePath = connection.Properties["XL3_WEB_CONNECTION_PATH"];

					// The SharePoint download runs inside an impersonation scope that is disposed
					// straight after.
					using (SetupSharePointImpersonation())
					{
						xml = controller.GetFileXml(serverIP, filePath);
					}
				}
				else
				{
					// WebR
					var repository = new Repository.Repository();
					xml = repository.DownloadFile(connection.Properties["XL3_WEB_CONNECTION_PATH"]);
				}

				var bookController = new WorkbookController(Book, DataEngine);
				// Webr - Sharepoint connection upgrade
				bool saveUpgraded = false;
				bookController.UpdateWebConnection(connection, xml, true, saveUpgraded);

				return;
			}

			// Other connections are updated through the Lordanor controller only when the book has
			// a tenant.
			if (Book.Tenant != null)
			{
				var lordanorController = new LordanorConnectionController(DataEngine, Book);
				lordanorController.UpdateTenant(Book.Tenant, connection);
			}
		}

		/// <summary>
		/// Empty hook that derived renderers can override.
		/// </summary>
		protected virtual void LoadedInCellCharts()
		{
		}

		private void SetupExtensions(IExtensionContext extContext)
		{
			// A null extension context creates no extensions.
			extContext?.CreateExtensions(Book);
		}

		private void SetQueryTableAutoRefreshState()
		{
			// When the book auto-refreshes, every query table is marked dirty so that it
			// refreshes.
			if (Book.AutoRefreshQueryTables)
			{
				foreach (WebSheet worksheet in Book.WebSheets)
				{
					foreach (TalmeVio.Web.Mvc.Model.QueryTable queryTable in worksheet.QueryTables)
					{
						queryTable.IsDirty = true;
					} 
				}
			}
		}

		private void OverrideDefaultOptions()
		{
			// save a copy of the original options - we want to save the options the user has set
			// and not what we've set on the web, when publishing
			if (Book.OriginalFormulaOptions == null)
			{
				var fo = new FormulaOptions();

				// Copy from Book.FormulaOptions to save options from localplugins, etc
				// Use stream reader because XmlSerialiable currently doesn't support cloning readonly
				using (new UnknownElementReader(Book.ReadCustomXml))
				{
					fo.Xml = Book.FormulaOptions.Xml;
				}
				
				Book.OriginalFormulaOptions = fo;
			}

			// Member and hierarchy validation are switched off, and permissions are then
			// re-evaluated through PermissionsUpdated.
			Book.FormulaOptions.ValidateMembers = false;
			Book.FormulaOptions.ValidateMemberHierarchies = false;

			Book.PermissionsUpdated();
		}

		private ConnectionMapper GetConnectionMapper()
		{
			// A mapper stored in session takes priority over the one from AppSettings, and the
			// result may be null.
			var userMapper = Context.Session["ConnectionMapper"] as ConnectionMapper;

			_logger.Verbose("UserConnectionMapper is {ConnectionMapper}", userMapper);
			_logger.Verbose("AppSettingsConnectionMapper is {AppSettingsConnectionMapper}", AppSettings.ConnectionMapper);

			return userMapper ?? AppSettings.ConnectionMapper;
		}

		/// <summary>
		/// True when any one of the three AppSettings flags is set.
		/// </summary>
		private bool UseAuthProviderUserName => AppSettings.AuthServiceProviderLogin || AppSettings.ForceAnalysisServicesUser || AppSettings.ForceCurrentEffectiveUser;

		public void MapConnections()
		{
			// Update Proxy Connections first, so they win out over Global Mappings
			UpdateProxyConnections();

			// With a mapper present, OLAP connections are mapped first, then relational ones.
			var userMapper = GetConnectionMapper();
			if (userMapper != null)
			{
				_logger.Information("Connection mapper found.");
				DoMapConnections(userMapper.Map);
				DoMapConnections(userMapper.MapSql);
			}

			// Both Power BI types take the cloud prompt and authentication settings.
			SetConnectionPrompts(ConnectionType.PowerBiCloud, AppSettings.PowerBiCloudAlwaysPromptUserNameAndPassword, AppSettings.PowerBiCloudAuthenticationType);
			SetConnectionPrompts(ConnectionType.PowerBiDesktop, AppSettings.PowerBiCloudAlwaysPromptUserNameAndPassword, AppSettings.PowerBiCloudAuthenticationType);

			SetConnectionPrompts(ConnectionType.AnalysisServicesAzure, AppSettings.AnalysisServicesAzureAlwaysPromptUserNameAndPassword, AppSettings.AnalysisServicesAzureAuthenticationType);
			SetConnectionPrompts(ConnectionType.Ixnelia, AppSettings.IxneliaAlwaysPromptUserNameAndPassword, AppSettings.IxneliaAuthenticationType);
			SetConnectionPrompts(ConnectionType.Atoti, AppSettings.AtotiAlwaysPromptUserNameAndPassword, AppSettings.AtotiAuthenticationType);

			SetConnectionPrompts(ConnectionType.Dorrilia, AppSettings.DorriliaAlwaysPromptUserNameAndPassword, AppSettings.DorriliaAuthenticationType);

			//OraclePBCS has a HideAuthentication over-ride, so it always will require a user name and password
			SetConnectionPrompts(ResolverTypes.OraclePBCS, false, null);

			// Effective user, role, ticket and SQL context from the session are applied only when
			// an auth-provider flag is on.
			if (UseAuthProviderUserName)
			{
				UpdateConnectionsForAuthProvider(Context.Session, Book.Connections, Book.RelationalConnections);
			}

			// This allows us to dynamically change the connection type of live connections, so Salesforce works
			if (!string.IsNullOrEmpty(AccessorBase.ConnectionOverrideType))
			{
				// Every OLAP connection's type is replaced by the parsed override type.
				var connectionType = AccessorBase.ConnectionOverrideType.ParseEnum<ConnectionType>();
				foreach (Connection connection in Book.Connections)
				{
					connection.Type = connectionType;
				}
			}
		}

		/// <summary>
		/// Reverses UpdateProxyConnections. The stored XML is loaded into a new connection and
		/// mapped back over the live one. The property is then set to null, so a repeat call finds
		/// nothing to restore.
		/// </summary>
		private void RestoreProxyConnections()
		{
			foreach (Connection conn in Book.Connections)
			{
				if (conn.Properties.ContainsKey("XL3_PROXY_CONN_XML") && !string.IsNullOrEmpty(conn.Properties["XL3_PROXY_CONN_XML"]))
				{
					var unmapConn = new Connection();
					using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
					{
						unmapConn.Xml = conn.Properties["XL3_PROXY_CONN_XML"];
					}
					new ConnectionMapper().Map(conn, unmapConn);
					conn.Properties["XL3_PROXY_CONN_XML"] = null;
				}
			}
			foreach (var conn in Book.RelationalConnections)
			{
				if (conn.Properties.ContainsKey("XL3_PROXY_CONN_XML") && !string.IsNullOrEmpty(conn.Properties["XL3_PROXY_CONN_XML"]))
				{
					var unmapConn = new RelationalConnection();
					using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
					{
						unmapConn.Xml = conn.Properties["XL3_PROXY_CONN_XML"];
					}
					new ConnectionMapper().MapSql(conn, unmapConn);
					conn.Properties["XL3_PROXY_CONN_XML"] = null;
				}
			}
		}

		/// <summary>
		/// Replaces each proxy connection's settings with those returned by the proxy accessor.
		/// Each accessor is created at most once per call, and only when a proxy connection exists.
		/// </summary>
		private void UpdateProxyConnections()
		{
			ProxyAccessor proxyAccessor = null;
			foreach (Connection conn in Book.Connections) {
				if (conn.Type == TalmeVio.Data.ConnectionType.TalmeVioDataProxy) {
					
					//need to create a talmevio field in the connection that keeps the details of the user overridden connection
					//before calling our call back proxy web service to create the service connections
					
					if (proxyAccessor == null) {
						proxyAccessor = new ProxyAccessor();
					}

					var mappedConn = proxyAccessor.MapConnection(conn);
					// The XML is captured before mapping so that RestoreProxyConnections can undo
					// the mapping later.
					string origConnXml = conn.Xml;
					new ConnectionMapper().Map(conn, mappedConn);
					conn.Properties["XL3_PROXY_CONN_XML"] = origConnXml;
				}
			}
			RelationalProxyAccessor relProxyAccessor = null;
			foreach (RelationalConnection conn in Book.RelationalConnections)
			{
				if (conn.Type == RelationalConnectionType.TalmeVioDataProxy)
				{
					if (relProxyAccessor == null)
					{
						relProxyAccessor = new RelationalProxyAccessor();
					}

					var mappedConn = relProxyAccessor.MapConnection(conn);
					string origConnXml = conn.Xml;
					new ConnectionMapper().MapSql(conn, mappedConn);
					conn.Properties["XL3_PROXY_CONN_XML"] = origConnXml;
				}
			}
		}

		// Used from AuthenticateController when not logging in via the WebExtension
		public static void UpdateConnectionsForAuthProvider(HttpSessionState session, IEnumerable<Connection> conns, IEnumerable<RelationalConnection> relconns)
		{
			var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

			// May be null when no identity provider user is in session.
			var effectiveUser = session["IdentityProviderUser"] as IdentityProviderUser;

			//If using Windows authentication, check for impersonation, and pass that user as the effective user for Analysis Services
			if (AppSettings.ForceAnalysisServicesUser)
			{
				// Scheduling identities are excluded. Otherwise the current Windows identity name
				// becomes the effective user, and a new IdentityProviderUser is created if session
				// had none.
				var currentIdentity = TalmeVio.Web.Security.Identity.GetCurrentIdentity();

				if (!(currentIdentity is SchedulingIdentity))
				{
					if (effectiveUser == null)
					{
						effectiveUser = new IdentityProviderUser();
					}
					effectiveUser.EffectiveUser = currentIdentity.Name;
				}
			}

			logger.Debug("ForceAnalysisServicesUser is {ForceAnalysisServicesUser}, EffectiveUser is {EffectiveUser}, EffectiveRole is {EffectiveRole}.", AppSettings.ForceAnalysisServicesUser, effectiveUser?.EffectiveUser, effectiveUser?.EffectiveRole);

			// With no effective user, no connection is changed.
			if (effectiveUser != null)
			{
				foreach (var conn in conns)
				{
					if (conn.Type == ConnectionType.Repository)
					{
						// Broker-authenticated repository connections use the ticket as their
						// password and stop prompting for one.
						if (!string.IsNullOrEmpty(effectiveUser.Ticket) && conn.AuthenticationType == AuthenticationTypes.TalmeVioBroker)
						{
							conn.Password = effectiveUser.Ticket;
							conn.RequiresPassword = new BoolVariable(false);
						}
					}
					else if (conn.Type.IsAnalysisServicesServer() || conn.Type == ConnectionType.Ixnelia)
					{
						//If user names are being updated, remove the Password value as the new user may not need one
						//As the value is used as a fallback, it needs to be removed to prevent the wrong password be used on login
						if (string.IsNullOrEmpty(effectiveUser.EffectiveUser) == false)
						{
							// The password prompt is dropped only when no password is stored.
							if (string.IsNullOrEmpty(conn.Password))
							{
								conn.RequiresPassword = new BoolVariable(false);
							}
							conn.Properties["EffectiveUserName"] = effectiveUser.EffectiveUser;
						}
						else if (conn.Properties.ContainsKey("EffectiveUserName"))
						{
							conn.Properties.Remove("EffectiveUserName");
						}

						//If we have a role, we control the connection properties completely to prevent the user over-riding them
						if (string.IsNullOrEmpty(effectiveUser.EffectiveRole) == false)
						{
							conn.RequiresPassword = new BoolVariable(false);
							conn.Properties["Roles"] = effectiveUser.EffectiveRole;
						}
						else if (conn.Properties.ContainsKey("Roles"))
						{
							conn.Properties.Remove("Roles");
						}
					}

					logger.Debug("Connection {conn} has RequiresPassword = {RequiresPassword}", conn, conn.RequiresPassword.Value);
				}

				foreach (RelationalConnection conn in relconns)
				{
					if (!string.IsNullOrEmpty(effectiveUser.SQLContext))
					{
						// The SQL context is stored as a read-only context item under
						// "talmevio_context", and removed when the user has none.
						conn.Context["talmevio_context"] = new DatabaseContextItem {Value = effectiveUser.SQLContext, ReadOnly = true};
					}
					else
					{
						conn.Context.Remove("talmevio_context");
					}
				}
			}
		}

		public static void ClearConnectionsForAuthProvider(IEnumerable<Connection> conns, IEnumerable<RelationalConnection> relconns)
		{
			// Removes EffectiveUserName and Roles only from the listed OLAP connection types.
			// Other types are left as they are.
			foreach (var conn in conns)
			{
				// these connections get a user name written and require no password
				switch (conn.Type)
				{
					case ConnectionType.GenericCom:
					case ConnectionType.GenericOdbo:
					case TalmeVio.Data.ConnectionType.AnalysisServicesCom:
					case TalmeVio.Data.ConnectionType.AnalysisServices:
					case ConnectionType.AnalysisServicesAzure:
						conn.Properties.Remove("EffectiveUserName");
						conn.Properties.Remove("Roles");
						break;
				}
			}
		}

		/// <summary>
		/// A null prompt or a null authType leaves that setting unchanged. For example, prompt true
		/// with authType null sets only RequiresPassword on connections whose Type matches.
		/// </summary>
		private void SetConnectionPrompts(ConnectionType type, bool? prompt, AuthenticationTypes? authType)
		{
			if (prompt.HasValue)
			{
				_logger.Debug("Setting connections of type {type} to prompt {prompt}.", type, prompt);

				var connectionsOfType = Book.Connections.Where(c => c.Type == type);
				foreach (var connection in connectionsOfType)
				{
					connection.RequiresPassword = new BoolVariable(prompt.Value);
				}
			}

			if (authType.HasValue)
			{
				_logger.Debug("Setting connections of type {type} to authType {authType}.", type, authType);

				var connectionsOfType = Book.Connections.Where(c => c.Type == type);
				foreach (var connection in connectionsOfType)
				{
					connection.AuthenticationType = authType.Value;
				}
			}
		}

		/// <summary>
		/// Same as the overload above, but matches on ResolverType instead of connection Type.
		/// </summary>
		private void SetConnectionPrompts(ResolverTypes type, bool? prompt, AuthenticationTypes? authType)
		{
			if (prompt.HasValue)
			{
				_logger.Debug("Setting connections of type {type} to prompt {prompt}.", type, prompt);

				var connectionsOfType = Book.Connections.Where(c => c.ResolverType == type);
				foreach (var connection in connectionsOfType)
				{
					connection.RequiresPassword = new BoolVariable(prompt.Value);
				}
			}

			if (authType.HasValue)
			{
				_logger.Debug("Setting connections of type {type} to authType {authType}.", type, authType);

				var connectionsOfType = Book.Connections.Where(c => c.ResolverType == type);
				foreach (var connection in connectionsOfType)
				{
					connection.AuthenticationType = authType.Value;
				}
			}

		}


		/// <summary>
		/// Undoes MapConnections: applies UnMap and UnMapSql from the same mapper source, then
		/// restores proxy connections from their stored XML.
		/// </summary>
		public void UnMapConnections()
		{
			var userMapper = GetConnectionMapper();
			if (userMapper != null)
			{
				DoMapConnections(userMapper.UnMap);
				DoMapConnections(userMapper.UnMapSql);
			}
			RestoreProxyConnections();
		}

		/// <summary>
		/// Applies update to every OLAP connection. The directory of ReportPath, or of FilePath
		/// when ReportPath is null, is passed to each call.
		/// </summary>
		private void DoMapConnections(Action<Connection, string> update)
		{
			foreach (Connection conn in Book.Connections)
			{
				update(conn, SafeGetDirectoryName(Book.ReportPath ?? Book.FilePath));
			}
		}
		private void DoMapConnections(Action<RelationalConnection, string> update)
		{
			foreach (RelationalConnection conn in Book.RelationalConnections)
			{
				update(conn, SafeGetDirectoryName(Book.ReportPath ?? Book.FilePath));
			}
		}

		/// <summary>
		/// Cuts the path at its last backslash: @"C:\Reports\Sales.xlsx" becomes @"C:\Reports". A
		/// path with no backslash, or with its last one at index 0 or 1, is returned unchanged.
		/// </summary>
		private string SafeGetDirectoryName(string UnSafePath)
		{
			string safePath = UnSafePath;
			int lastSlash = UnSafePath.LastIndexOf(@"\");
			if (UnSafePath.Length > lastSlash && lastSlash>1) {
				safePath = UnSafePath.Remove(lastSlash);
			}
			return safePath;
		}
	}
}
