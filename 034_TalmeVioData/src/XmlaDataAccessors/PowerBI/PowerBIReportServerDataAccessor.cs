using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.AzureCommon;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Resources;

namespace TalmeVio.Data.XmlaDataAccessors.PowerBI
{
	using PBIRS;

	/// <summary>
	/// Exposes reports on a Power BI Report Server as catalogs, and maps each report Id to the
	/// internal catalog name of its loaded model.
	/// </summary>
	public class PowerBIReportServerDataAccessor : AdomdDataAccessor
	{
		const int DefaultSsasPort = 5132;

		static HttpClient _httpClient;

		/// <summary>
		/// Maps a report Id (Conn.Database.Value) to the internal catalog name; ClearCache(Conn)
		/// drops one entry.
		/// </summary>
		Dictionary<string, string> _dbMap = new Dictionary<string, string>();

		public PowerBIReportServerDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
		{
		}

		public override void ClearCache()
		{
			_dbMap.Clear();
			base.ClearCache();
		}
		public override void ClearCache(Connection Conn)
		{
			_dbMap.Remove(Conn.Database.Value);
			base.ClearCache(Conn);
		}

		public override string GetAdomdConnectionString(Connection Conn)
		{
			try
			{
				string connectionServer = GetConnectionServer(Conn);
				Conn.Properties["Data Source"] = connectionServer;

				string database = GetConnectionDatabase(Conn);

				if (database != null)
				{
					Conn.Properties["Catalog"] = database;
				}

				string adomdConnectionString = base.GetAdomdConnectionString(Conn);

				return adomdConnectionString;
			}
			finally
			{
				Conn.Properties.Remove("Data Source");
				Conn.Properties.Remove("Catalog");
			}
		}

		static string GetConnectionServer(Connection Conn)
		{
			Uri uri = new Uri(Conn.Server.Value);
			string host = uri.Host;

			int port;
			if (!Conn.Properties.TryGetValue("XL3_PORT", out string portS) || !int.TryParse(portS, NumberStyles.Any, CultureInfo.InvariantCulture, out port))
			{
				port = DefaultSsasPort;
			}
			return host + ":" + port;
		}

		string GetConnectionDatabase(Connection Conn)
		{
			// No database means no Catalog property is set.
			if (Conn.Database.Value.IsNullOrEmpty())
				return null;

			if (_dbMap.TryGetValue(Conn.Database.Value, out string ans))
				return ans;

			// The model must be woken before its catalog shows up in the list.
			InitSSASCatalog(Conn);

			var ssasCatalog = GetSSASCatalog(Conn);
			var db = GetDatabaseID(Conn);

			if (ssasCatalog == null)
				throw new MetadataException("Could not find catalog for " + db);

			string name = ssasCatalog["CATALOG_NAME"];

			// Update cache
			_dbMap[db] = name;
			return name;
		}

		protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
		{
			XmlaDataAccessor.ConfigureAnalysisServicesCommand(cmd);
			base.ConfigureCommand(conn, cmd, queryType, commandProperties);
		}

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == Schemas.Catalogs)
			{
				var rows = RetrieveCatalogs(Conn);

				// Only the first restriction is used, compared against the report Id.
				var reqdCat = Restrictions?.FirstOrDefault() as string;
				if (reqdCat != null)
				{
					rows = rows.Where(c => c["CATALOG_NAME"] == reqdCat).ToList();
				}
				return rows;
			}

			return base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
		}
		protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
		{
			// Replaces the caller's report Id in the array with the internal catalog name.
			if (Restrictions != null && Restrictions.Length > 0 && Restrictions[0] is string)
				Restrictions[0] = GetConnectionDatabase(conn);

			return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
		}
		protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, string Schema, IXmlaRestrictionCollection restrictions)
		{
			if (restrictions != null)
			{
				var cat = restrictions.FirstOrDefault(r => r.Name == "CATALOG_NAME");
				if (cat != null)
				{
					cat.Value = GetConnectionDatabase(conn);
				}
			}

			return base.GetSchemaDataSet(conn, connection, Schema, restrictions);
		}

		List<Dictionary<string, string>> GetSSASCatalogs(Connection conn)
		{
			List<Dictionary<string, string>> cats;
			using (var con = new LessSpecificConnection(this, conn, true, true, true)) // Open the connection - this causes it to load.
			{
				cats = base.RetrieveOlapRowsetImpl(con.Connection, Schemas.Catalogs, null);
			}
			return cats;
		}
		Dictionary<string, string> GetSSASCatalog(Connection conn)
		{
			var cats = GetSSASCatalogs(conn);
			string db = GetDatabaseID(conn);
			return GetSSASCatalog(cats, db);
		}
		static Dictionary<string, string> GetSSASCatalog(List<Dictionary<string, string>> cats, string db)
		{
			// Dashes are ignored and the match is a case-insensitive prefix, so "1a2b-3c" matches
			// "1A2B3C-...". When several catalogs match, the newest DATE_MODIFIED wins.
			// DateTime.Parse throws on a date it cannot read.
			string reqdGuid = db.Replace("-", "");
			return (from cat in cats
					where cat["CATALOG_NAME"].Replace("-", "").StartsWith(reqdGuid, StringComparison.OrdinalIgnoreCase)
					select new { cat, dt = DateTime.Parse(cat["DATE_MODIFIED"]) }).OrderByDescending(a => a.dt).Select(a => a.cat).FirstOrDefault();
		}

		string GetServerUrl(Connection conn)
		{
			return conn.Server.Value;
		}
		static string GetDatabaseID(Connection conn)
		{
			return conn.Database.Value;
		}


		void InitSSASCatalog(Connection conn)
		{
			var uri = new Uri(GetServerUrl(conn).TrimEnd('/'));

			string db = GetDatabaseID(conn);

			var activationUri = new Uri(uri, "/powerbi/api/explore/reports/" + db + "/modelsAndExploration?preferReadOnlySession=true");
			using (var request = CreateRequest(conn, activationUri.ToString()))
			using (var response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result) // Need this to hit it with a request.
			{
				response.EnsureSuccessStatusCode();
			}
		}
		List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
		{
			var uri = new Uri(new Uri(GetServerUrl(conn).TrimEnd('/') + "/"), "api/v2.0/CatalogItems?$filter=Type eq Model.CatalogItemType'PowerBIReport' and Hidden eq false&$select=Id,Name,ModifiedDate,Description,Path");
			var ans = ExecuteRequest<CatalogItemsResult>(conn, uri.ToString());

			var rows = new List<Dictionary<string, string>>();

			foreach (var item in ans.value)
			{
				var row = CreateMetadataDictionary();

				// The report Id acts as the catalog name; GetConnectionDatabase maps it to the
				// internal name later.
				row["CATALOG_NAME"] = item.Id.ToString();
				row["XL3_CATALOG_CAPTION"] = item.Name;
				row["DATE_MODIFIED"] = item.ModifiedDate.ToString();
				row["DESCRIPTION"] = item.Description;
				row["ROLES"] = "";
				row["XL3_DISPLAY_FOLDER"] = ConvertPathToDisplayFolder(item.Path);

				rows.Add(row);
			}
			return rows;
		}

		static string ConvertPathToDisplayFolder(string path)
		{
			// "/Sales/Q1/Report" gives "Sales\Q1", and "/Report" gives an empty folder.
			int loc = path.LastIndexOf('/');
			path = path.Substring(0, loc);
			path = path.TrimStart('/');
			path = path.Replace('/', '\\');
			return path;
		}
		/// <summary>
		/// One HttpClient is shared by every instance.
		/// </summary>
		static PowerBIReportServerDataAccessor()
		{
			CreateHttpClient();
		}

		private static void CreateHttpClient()
		{
			_httpClient = Net.GetHttpClient(false, false);
		}

		public static bool RemoteCertificateValidationCallback(
				Object sender,
				X509Certificate certificate,
				X509Chain chain,
				System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// A certificate is accepted only when there are no policy errors at all.
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		private T ExecuteRequest<T>(Connection conn, string path)
		{
			using (var request = CreateRequest(conn, path))
			{
				return _httpClient.SendAndReturnFromJson<T>(request, null, _logger);
			}
		}

		private HttpRequestMessage CreateRequest(Connection conn, string path)
		{
			var uri = new Uri(path);

			var request = new HttpRequestMessage() { RequestUri = uri };

			string acceptType = "application/json; charset=utf-8";

			request.Headers.Add("Accept", acceptType);
			request.Headers.Add("Accept-Encoding", "gzip, deflate");

			// Asks for responses in the accessor's culture.
			request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CurrentCulture.Name));

			request.Method = HttpMethod.Get;

			return request;
		}

		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			if (TryGetErrorCodeForTabularSsas(ex, out errorCode))
				return true;

			return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
		}
	}
}
