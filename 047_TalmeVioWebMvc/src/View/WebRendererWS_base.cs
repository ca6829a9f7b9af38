using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View.Templates;
using TalmeVio.View;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Extensions;
using TalmeVio.Controller;
using System.Xml;
using Action = System.Action;
using CellParameter = TalmeVio.Web.Mvc.Model.CellParameter;

namespace TalmeVio.Web.Mvc.View
{
	public partial class WebRendererWS : IRendererWS
	{
		protected RendererCommonWS m_RenderCommon;
		protected bool m_InPrepare;
		protected const double AdHocColumnWidth = 80d;
		protected TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		private const int ChunkSize = 30000;
		private TalmeVio.Model.GridCollection m_GridsRenderedInPrepare;
		private bool? _bookHasSubtotalsThatIgnoreHiddenValues;
		private bool m_DependenciesCalculated;
		private List<TalmeVio.Model.DependentItem> m_DependencyItemsRunSinceCalculate;
		private bool m_RowColumnVisibleChangedDuringCalculate;

		public event ConnectionReqiresUserIDAndPasswordEventHandler ConnectionReqiresUserIDAndPassword;
		public event DBConnectionReqiresUserIDAndPasswordEventHandler DBConnectionReqiresUserIDAndPassword;
		public event SqlConnectionReqiresUserIDAndPasswordEventHandler SqlConnectionReqiresUserIDAndPassword;
		public event EventHandler<EventArgs<(object, Identity.AuthenticationRequest)>> AuthenticationRequestReqired;

		public event ChangeComboSelectionHandler ChangeComboSelection;
		public event ChangeDimensionSlicerHandler ChangeDimensionSlicer;
		public event EventHandler<UIMessage> Message;
		public event EventHandler ApplyParameters;
		public event EventHandler ConnectionsReady;

		public RangeRenderType RenderType { get; set; }

		public ITemplateGenerator TemplateGenerator { get; set; }

		
		protected void OnMessage(LoggedException.ExceptionSeverity Severity, string Text)
		{
			if (Message != null)
			{
				Message(this, new UIMessage(Severity, Text));
			}
		}

		protected void OnApplyParameters()
		{
			if (ApplyParameters != null)
			{
				ApplyParameters(this, EventArgs.Empty);
			}
		}

		protected void OnConnectionsReady()
		{
			if (ConnectionsReady != null)
			{
				ConnectionsReady(this, EventArgs.Empty);
			}
		}

		protected void OnConnectionReqiresUserIDAndPassword(Data.Connection conn)
		{
			ConnectionReqiresUserIDAndPassword?.Invoke(conn);
		}

		protected void OnDBConnectionReqiresUserIDAndPassword(Model.QueryTableConnection conn)
		{
			DBConnectionReqiresUserIDAndPassword?.Invoke(conn);
		}

		protected void OnSqlConnectionReqiresUserIDAndPassword(Data.RelationalConnection conn)
		{
			SqlConnectionReqiresUserIDAndPassword?.Invoke(conn);
		}

		protected void OnAuthenticationRequestReqired(object authObj, Identity.AuthenticationRequest authRequest)
		{
			var eaArgs = new EventArgs<(object, Identity.AuthenticationRequest)>((authObj, authRequest));
			AuthenticationRequestReqired?.Invoke(this, eaArgs);
		}

		protected void OnChangeComboSelection(WebComboBox combo, string Value)
		{
			if (ChangeComboSelection != null)
			{
				ChangeComboSelection(combo, Value);
			}
		}

		protected void OnChangeDimensionSlicer(Model.DimensionSlicer slicer)
		{
			if (ChangeDimensionSlicer != null)
			{
				ChangeDimensionSlicer(slicer);
			}
		}

		public virtual RendererCommonWS RenderCommon { get { return m_RenderCommon; } set { m_RenderCommon = value; } }

		public WebBook Book
		{
			get { return RenderCommon.Book; }
			set { RenderCommon.Book = value; }
		}

		public bool ForceIgnorePagers { get; set; }

		protected IContext Context { get { return RenderCommon.Context; } set { RenderCommon.Context = value; } }

		public Data.DataEngine DataEngine { get { return Context.DataEngine; } }

		public WebRendererWS(IContext Context)
		{
			RenderType = default(RangeRenderType);
			Init(Context);
			this.Context = Context;
		}

		protected virtual void Init(IContext Context)
		{
			InitObjects(Context);
		}

		protected virtual void InitObjects(IContext Context)
		{
			RenderCommon = new RendererCommonWS();
		}
		
		public object LoadReport(string FileName, IExtensionContext ExtensionContext, bool fromEmeddedScheduler = false)
		{
			return LoadReport(FileName, ExtensionContext, LoadOptions.Default, fromEmeddedScheduler);
		}

		public object LoadReport(string FileName, IExtensionContext ExtensionContext, LoadOptions options, bool fromEmeddedScheduler = false)
		{
			using (_logger.InformationTimer("LoadReport for {fileName}", FileName).WithCallerName("LoadReport")) {
				object LoadedBook = null;

				if (TalmeVio.Web.Core.AppSettings.SharePointOnlyEncryptedUrls)
				{
					if (FileName.ToLower().StartsWith("http://") || FileName.ToLower().StartsWith("https://"))
					{
						throw new Exception("Invalid Sharepoint-based report URL - plain text URL not allowed");
					}
				}
				if (FileName.StartsWith("@"))
					FileName = TalmeVio.Security.Cryptography.StringCipher.DecryptWithRandomness(FileName.TrimStart('@').Replace(' ', '+'));

				FileFormats _fileFormat = FileFormat.GetFileFormat(FileName);
				//Conver xlsx to q-sql file in case of Sql file type only when sql repo is available and configured.
				if (_fileFormat == FileFormats.Workbook
					&& !FileName.StartsWith("__talmevio__")
					&& !string.IsNullOrEmpty(Core.AppSettings.SQLRepositoryConnectionString)
					&& !Core.AppSettings.UseMixedModeSql)
				{
					_fileFormat = FileFormats.SqlQuery;
				}
				switch (_fileFormat)
				{
					case FileFormats.Analyticsbook:
						LoadedBook = LoadReport_Analyticsbook(FileName, ExtensionContext, options);
						break;
					case FileFormats.AnalyticsbookZip:
						LoadedBook = LoadReport_AnalyticsbookZip(FileName, ExtensionContext, options);
						break;
					case FileFormats.LordanorWorkbookZip:
						LoadLordanor_WBZ(FileName, ExtensionContext, options);
						break;
					case FileFormats.WorkbookZip:
						LoadReport_XL3WBZ(FileName, ExtensionContext, options);
						break;
					case FileFormats.SqlQuery:
						LoadReport_SQLWorkbook(FileName, ExtensionContext, options, fromEmeddedScheduler);
						break;
					case FileFormats.SQLAnalyticsbook:
						LoadedBook = LoadReport_SQLAnalysticsBook(FileName, ExtensionContext, options);
						break;
					case FileFormats.None:
						break;
					default:
						LoadReport_XLS(FileName, ExtensionContext, options);
						break;
				}

				if (Book.PublicationOptions.GlobalParameters)
				{
					foreach (var ast in TalmeVio.Web.Mvc.Controller.WebBookController.GetGlobalParameters(Context))
					{
						var param = Book.Parameters.OfType<CellParameter>().FirstOrDefault(bp => bp.RangeIsOK && bp.Name.Equals(ast.Key, StringComparison.InvariantCultureIgnoreCase));
						if (param != null)
						{
							object[,] vals = (object[,])param.Range.ValueArray;
							for (int r = 0; r <= vals.GetUpperBound(0); r++)
							{
								for (int c = 0; c <= vals.GetUpperBound(1); c++)
								{
									if (ast.Value.GetUpperBound(0) >= r && ast.Value.GetUpperBound(1) >= c)
									{
										vals[r, c] = ast.Value[r, c];
									}
									else
									{
										vals[r, c] = null;
									}
								}
							}
							param.Range.Value = vals;
						}
					}
				}

				CheckActiveSheet();
				return LoadedBook;
			}
		}

		protected virtual void InitNewBook()
		{
			Book = new WebBook(DataEngine, Context.CurrentCulture);
		}

		public void CreateBlankSpreadsheet(IExtensionContext ExtensionContext)
		{
			bool NewWorkbook = (Book == null);

			if (NewWorkbook)
			{
				InitNewBook();
				Book.SetFilePath(null);
			}

			Book.SetupWorkbook(Context);

			SetupExtensions(ExtensionContext);

			if (NewWorkbook)
			{
				foreach (SpreadsheetGear.IWorksheet sh in Book.Workbook.Sheets)
				{
					var webS = new WebSheet(Book);
					webS.Worksheet = sh;
					Book.WebSheets.Add(webS);
				}
			}
			SetDefaultSheet();
			OverrideDefaultOptions();
			MapConnections();
			UpdateSecurity();
		}

		public Model.Analytics.Book CreateBlankAnalyticsbook(IExtensionContext ExtensionContext)
		{
			Model.Analytics.Book AnalyticsBook = new Model.Analytics.Book(DataEngine, ExtensionContext.CurrentCulture);
			Book = (WebBook)AnalyticsBook.Workbook;

			var repository = new TalmeVio.Web.Repository.Repository();
			AnalyticsBook.WebBook.SetupWorkbook(ExtensionContext, repository.MapPath("__talmevio__/AnalyticsFormatSheet.xlsx"));
			AnalyticsBook.WebBook.WebSheets.WrapExistingWorksheets();

			AnalyticsBook.WebBook.WebSheets.Add("@@TALMEVIOSLICERS@@");

			AnalyticsBook.Workbook.UpdateFormats();

			return AnalyticsBook;
		}

		private Model.Analytics.Book LoadReport_AnalyticsbookZip(string path, IExtensionContext extContext, LoadOptions options)
		{
			var files = DownloadFiles(path, extContext);
			return LoadAnalyticBookFromFiles(extContext, files, options);
		}

		private Model.Analytics.Book LoadAnalyticBookFromFiles(IExtensionContext extContext, Dictionary<string, byte[]> files, LoadOptions options)
		{
			var xmlfile = files.FirstOrDefault(kvp => kvp.Key == "analyticsbook.xl3xml");
			if (xmlfile.Key == null) { throw new Exception("Could not find support file analyticsbook.xl3xml."); }

			Model.Analytics.Book analyticsBook = LoadReport_Analyticsbook(extContext, options, (book) =>
			{
				using (TalmeVio.Xml.Serialization.UnknownElementReader uer = new TalmeVio.Xml.Serialization.UnknownElementReader(Book.ReadCustomXml))
				{
					using (var ms = new System.IO.MemoryStream(xmlfile.Value))
					{
						using (var reader = XmlReader.Create(ms, TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultReadSettings()))
						{
							reader.MoveToContent();
							book.ReadXml(reader);
						}
					}
				}
			});

			return analyticsBook;
		}

		private Model.Analytics.Book LoadReport_Analyticsbook(string FileName, IExtensionContext extContext, LoadOptions options)
		{
			Model.Analytics.Book analyticsBook = LoadReport_Analyticsbook(extContext, options, book =>
			{
				book.FilePath = FileName;
				string XMLPath = new TalmeVio.Web.Repository.Repository().MapPath(FileName);
				using (TalmeVio.Xml.Serialization.UnknownElementReader uer = new TalmeVio.Xml.Serialization.UnknownElementReader(Book.ReadCustomXml))
				{
					book.LoadXml(XMLPath);
				}
			});

			return analyticsBook;
		}

		private Model.Analytics.Book LoadReport_Analyticsbook(IExtensionContext extContext, LoadOptions options, Action<Model.Analytics.Book> loadXmlFile)
		{
			Model.Analytics.Book analyticsBook = CreateBlankAnalyticsbook(extContext);

			Book.SetupWorkbook(Context);
			SetupExtensions(extContext);

			loadXmlFile(analyticsBook);

			if (options.AllowDataAccess)
			{
				Book.ResetConnections();
				UpdateConnections();
			}
			analyticsBook.EnsureSheets();
			analyticsBook.UpdateConnections(DataEngine, true, null, false);
			SetupConnectionProps();

			return analyticsBook;
		}

		public void LoadWorkbookFromBinary(byte[] file, IExtensionContext extContext, LoadOptions options)
		{
			var files = new Dictionary<string, byte[]>();
			using (var ms = new System.IO.MemoryStream(file))
			{
				var f = GemBox.Spreadsheet.ExcelFile.Load(ms);

				if (f.Worksheets.Contains("@@TALMEVIODEFS@@"))
				{
					GemBox.Spreadsheet.ExcelWorksheet sh = f.Worksheets["@@TALMEVIODEFS@@"];
					int r = 0;
					GemBox.Spreadsheet.ExcelCell cell = sh.Cells[r++, 0];
					var sb = new System.Text.StringBuilder();
					while (cell != null && cell.ValueType == GemBox.Spreadsheet.CellValueType.String && !string.IsNullOrEmpty(cell.StringValue))
					{
						sb.Append(cell.StringValue);
						cell = sh.Cells[r++, 0];
					}
					files["workbook.xl3xml"] = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
				}
				else
				{
					throw new Exception("Workbook does not contain " + TalmeVio.Resources.TextResources.AddinName + " information");
				}
			}

			files["workbook.xlsx"] = file;
			LoadWorkbookFromFiles(files, extContext, "", options);
			if (Book.DependencyTree.Count == 0)
			{
				var dep = Book.DependencyTree;
				foreach (var sh in Book.Worksheets)
				{
					Action<DependentItem.ItemTypes, Guid> addDep = (t, g) => dep.Add(new DependentItem { SheetName = sh.Name, ItemType = t, ID = g.ToString() });
					foreach (var g in sh.Grids)
						addDep(DependentItem.ItemTypes.Grid, g.Guid);
					foreach (var t in sh.Tables)
						addDep(DependentItem.ItemTypes.Table, t.Guid);
					foreach (var s in sh.SmallMultipleCharts)
						addDep(DependentItem.ItemTypes.SmallMultipleChart, s.Guid);
					foreach (var s in sh.DimensionSlicers)
						addDep(DependentItem.ItemTypes.DimensionSlicer, s.Guid);
				}
			}
		}

		private void LoadWorkbookFromFiles(Dictionary<string, byte[]> files, IExtensionContext extContext, string path, LoadOptions options, Action postLoad = null)
		{
			var excelfile = files.FirstOrDefault(kvp => kvp.Key == "workbook.xlsx" || kvp.Key == "workbook.xls");
			var xmlfile = files.FirstOrDefault(kvp => kvp.Key == "workbook.xl3xml");
			if (excelfile.Key == null) { throw new Exception("Could not find support file workbook.xlsx."); }
			if (xmlfile.Key == null) { throw new Exception("Could not find support file workbook.xl3xml."); }

			files.Remove(excelfile.Key);
			files.Remove(xmlfile.Key);
			files.Remove("description.txt");

			LoadReport_Workbook(extContext, options, () =>
			{
				postLoad?.Invoke();
				Book.SetupWorkbook(Context, excelfile.Value);
				Book.SetFilePath(path);
			}, () =>
			{
				using (TalmeVio.Xml.Serialization.UnknownElementReader uer = new TalmeVio.Xml.Serialization.UnknownElementReader(Book.ReadCustomXml))
				{
					using (var ms = new System.IO.MemoryStream(xmlfile.Value))
					{
						using (var reader = XmlReader.Create(ms, TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultReadSettings()))
						{
							reader.MoveToContent();
							Book.ReadXml(reader);
						}
					}

					// if there's a useraspects file, update the book's ones
					var useraspectsfile = files.FirstOrDefault(f => f.Key == "useraspects.xml");
					if (useraspectsfile.Key != null)
					{
						var xml = System.Text.Encoding.UTF8.GetString(useraspectsfile.Value);
						if (!String.IsNullOrEmpty(xml))
						{
							Book.UserAspects.Xml = xml;
							if (!Book.AllowUserAspects)
							{
								Book.UserAspects.Clear();
							}
						}	
					}
				}
			});
			Book.SupportFiles = files;
		}

		private Model.Analytics.Book LoadReport_SQLAnalysticsBook(string path, IExtensionContext extContext, LoadOptions options)
		{
			var repository = new TalmeVio.Web.Repository.Repository();
			var files = repository.DownloadReport(path);
			var analyticsbookFiles = new Dictionary<string, byte[]>();
			if (files.Count > 0)
			{
				analyticsbookFiles.Add("analyticsbook.xl3xml", files.First().Value);
			}
			return LoadAnalyticBookFromFiles(extContext, analyticsbookFiles, options);
		}

		private void LoadReport_SQLWorkbook(string path, IExtensionContext extContext, LoadOptions options, bool fromEmeddedScheduler = false)
		{
			_logger.Debug("Loading SQL Workbook {path} (from embedded scheduler = {fromEmbeddedScheduler}", path, fromEmeddedScheduler);
			var repo = new TalmeVio.Web.Repository.Repository(fromEmeddedScheduler);
			var files = repo.DownloadReport(path);
			LoadWorkbookFromFiles(files, extContext, path, options, () => repo.UpdateReportPath(Book, path));
		}

		private void LoadLordanor_WBZ(string path, IExtensionContext extContext, LoadOptions options)
		{
			var flurepo = new TalmeVio.Repository.LordanorRepository(extContext.CurrentCulture);
			flurepo.BaseUrl = TalmeVio.Web.Core.AppSettings.Lordanor.ApiBaseUrl;
			if (TalmeVio.Web.Core.AppSettings.EnableDorriliaEmbedding)
			{
				var fauthCtrl = new TalmeVio.Web.Auth.LordanorAuthenticationController(new HttpSessionStateWrapper(Context.Session));
				flurepo.AccessToken = fauthCtrl.GetLordanorTokenFromDorriliaToken();
			}

			string tempUploadLoc = extContext.Server.MapPath("~/temp");
			Dictionary<string, byte[]> files = flurepo.GetFileContent(path, tempUploadLoc, TalmeVio.Web.Core.AppSettings.SQLRepositoryConnectionString);

			LoadWorkbookFromFiles(files, extContext, path, options, () =>
			{
				Book.Tenant = flurepo.GetTenant(path);
				Book.IsLordanorHosted = true;
			});
			Book.CommentsWebServer = flurepo.BaseUrl.TrimEnd('/') + "/" + Book.Tenant;
			Book.PublicationInfo.Name = System.IO.Path.GetFileNameWithoutExtension(path);
		}

		private void LoadReport_XL3WBZ(string path, IExtensionContext extContext, LoadOptions options)
		{
			var files = DownloadFiles(path, extContext);
			LoadWorkbookFromFiles(files, extContext, path, options);
			Book.IsSharepoint = true;
		}

		private static System.IDisposable SetupSharePointImpersonation()
		{
			System.IDisposable swi = null;
			if (TalmeVio.Web.Core.AppSettings.UseAppPoolUserForSharepointDownload)
			{
				swi = new TalmeVio.Web.Security.TemporaryIdentityImpersonator();
			}
			else if (!string.IsNullOrEmpty(TalmeVio.Web.Core.AppSettings.SharePointDownloadUserName))
			{
				swi = new TalmeVio.Web.Security.TemporaryIdentityImpersonator(TalmeVio.Web.Core.AppSettings.SharePointDownloadUserName, TalmeVio.Web.Core.AppSettings.SharePointDownloadDomain, TalmeVio.Web.Core.AppSettings.SharePointDownloadPassword);
			}

			return swi;
		}

		private static Dictionary<string, byte[]> DownloadFiles(string path, IExtensionContext extContext)
		{
			Dictionary<string, byte[]> files;
			var spctrl = new SharepointController(extContext.Server.MapPath(Path.CombinePath("/temp")));
			if (path.IsInternetAddress())
			{
				using (SetupSharePointImpersonation())
				{
					files = spctrl.DownloadReport((string)path);
				}
			}
			else
			{
				var repository = new TalmeVio.Web.Repository.Repository();
				var fullFilePath = repository.MapPath(path);
				files = spctrl.UnZipFile(fullFilePath);
			}

			return files;
		}

		private void LoadReport_XLS(string path, IExtensionContext extContext, LoadOptions options)
		{
			var repository = new TalmeVio.Web.Repository.Repository();
			LoadReport_Workbook(extContext, options, () =>
			{
				Book.SetFilePath(path);
				string ExcelPath = repository.MapPath(Book.XlsxFilePath);
				if (!System.IO.File.Exists(ExcelPath)) ExcelPath = repository.MapPath(Book.XlsFilePath);
				Book.SetupWorkbook(Context, ExcelPath);
			}, () =>
			{
				string XMLPath = repository.MapPath(Book.XmlFilePath);
				using (TalmeVio.Xml.Serialization.UnknownElementReader uer = new TalmeVio.Xml.Serialization.UnknownElementReader(Book.ReadCustomXml))
				{
					Book.LoadXml(XMLPath);
				}
			});
		}

		/// <summary>
		/// Common logic for loading a workbook (work book [xlsx], analytics book, sql workbook, sql analytics book).
		/// It initializes the workbook
		/// Loads Excel file
		/// Loads Extensions
		/// </summary>
		private void LoadReport_Workbook(IExtensionContext extContext, LoadOptions options, Action LoadExcelFile, Action LoadXmlFile)
		{
			#if !NETCOREAPP
			_logger.Debug("In LoadReport_Workbook");
			_logger.Debug("InitNewBook");
			#endif
			InitNewBook();
			Book.CanEvaluate = false;

			// Load The Excel File inthe Render (SG, GB etc)
			#if !NETCOREAPP
			_logger.Debug("LoadExcelFile");
			#endif
			LoadExcelFile();

			// and attach extensions (or tell them to attach!)
			#if !NETCOREAPP
			_logger.Debug("SetupExtensions");
			#endif
			SetupExtensions(extContext);

			// Load any details from the XL3 File (including extension specific details)
			#if !NETCOREAPP
			_logger.Debug("LoadXmlFile");
			#endif
			LoadXmlFile();

			#if !NETCOREAPP
			_logger.Debug("Book.UpdateStyles");
			#endif
			Book.UpdateGemboxCellStyles();

			#if !NETCOREAPP
			_logger.Debug("CheckTalmeVioFile");
			#endif
			CheckTalmeVioFile();

			#if !NETCOREAPP
			_logger.Debug("AttachExtensions");
			#endif
			AttachExtensions();

			#if !NETCOREAPP
			_logger.Debug("StoreLoadInfo");
			#endif
			StoreLoadInfo();

			#if !NETCOREAPP
			_logger.Debug("OverrideDefaultOptions");
			#endif
			OverrideDefaultOptions();

			#if !NETCOREAPP
			_logger.Debug("SetQueryTableAutoRefreshState");
			#endif
			SetQueryTableAutoRefreshState();

			#if !NETCOREAPP
			_logger.Debug("UpdateFormats");
			#endif
			Book.UpdateFormats();

			#if !NETCOREAPP
			_logger.Debug("LoadedInCellCharts");
			#endif
			LoadedInCellCharts();

			#if !NETCOREAPP
			_logger.Debug("OnApplyParameters");
			#endif
			OnApplyParameters();

			#if !NETCOREAPP
			_logger.Debug("ResolveExternalSources");
			#endif
			ResolveExternalSources();

			#if !NETCOREAPP
			_logger.Debug("MapConnections");
			#endif
			MapConnections();

			if (options.AllowDataAccess)
			{
				#if !NETCOREAPP
				_logger.Debug("ResetConnections");
				#endif
				Book.ResetConnections();
				#if !NETCOREAPP
				_logger.Debug("UpdateConnections");
				#endif
				UpdateConnections();
			}

			#if !NETCOREAPP
			_logger.Debug("UpdateSecurity");
			#endif
			UpdateSecurity();

			SetupExternalAuth();

			#if !NETCOREAPP
			_logger.Debug("SetupConnectionProps");
			#endif
			SetupConnectionProps();

			#if !NETCOREAPP
			_logger.Debug("RegisterPivotDatabases");
			#endif
			Book.RegisterPivotDatabases();

			#if !NETCOREAPP
			_logger.Debug("UpdateConnections");
			#endif
			Book.UpdateConnections(false);

			#if !NETCOREAPP
			_logger.Debug("CheckExcelFile");
			#endif
			CheckExcelFile(options);

			#if !NETCOREAPP
			_logger.Debug("StoreVariableValues");
			#endif
			StoreVariableValues();

			Book.CanEvaluate = true;
			#if !NETCOREAPP
			_logger.Debug("FireIWorkbookOpen");
			#endif
			Book.FireIWorkbookOpen();
		}
	}
}
