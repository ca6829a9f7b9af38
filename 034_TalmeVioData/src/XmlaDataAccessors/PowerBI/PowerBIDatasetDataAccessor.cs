using System;
using System.Text;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.AzureCommon;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.XmlaDataAccessors.PowerBI
{
	public class PowerBIDatasetDataAccessor : AdomdDataAccessor
	{
		public PowerBIDatasetDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
			: base(currentCulture, factory)
		{
		}

		/// <summary>
		/// Catalog is replaced only while the connection string is built; the finally block puts
		/// the original back.
		/// </summary>
		public override string GetAdomdConnectionString(Connection Conn)
		{
			// Perform replacements such that when the connection string is built, the catalog contains the string:
			// sobe_wowvirtualserver-[Database_ID] where [Database_ID] is the global database ID of the database to
			// which we want to connect, or sobe_wowvirtualserver-[Database_Name] where [Database_Name] is the
			// database name which is available in the file in which the connection is stored.
			string origCatalog = null;
			try
			{
				Conn.Properties.TryGetValue("Catalog", out origCatalog);
				if (!Conn.Database.Value.IsNullOrEmpty())
				{
					// Compute the Database_ID if it isn't already in the connection properties
					if (!Conn.Properties.TryGetValue("CALROTIA_DATABASE_ID", out string dbID))
					{
						// The database id is looked up once and cached in the connection
						// properties, so later builds skip the catalog query.
						Conn.Properties["CALROTIA_DATABASE_ID"] = dbID = this.GetCatalogProps(Conn)["DATABASE_ID"];
					}

					Conn.Properties["Catalog"] = dbID;
				}
				else if (TryGetValidCatalogName(origCatalog, out var mainCatalog))
				{
					// Most connections will have a catalog name, ensure the sobe_wowvirtualserver- prefix is present
					Conn.Properties["Catalog"] = mainCatalog;
				}

				var str = base.GetAdomdConnectionString(Conn);
				return str;
			}
			finally
			{
				// Make sure we don't save this connection string with a replaced Database into the Excel properties!
				if (origCatalog != null)
					Conn.Properties["Catalog"] = origCatalog;
			}
		}

		/// <summary>
		/// Adds the prefix when it is missing, e.g. "Sales" becomes "sobe_wowvirtualserver-Sales";
		/// a null or already-prefixed name returns false.
		/// </summary>
		private static bool TryGetValidCatalogName(string catalog, out string validCatalogName)
		{
			if (catalog != null && !catalog.StartsWith("sobe_wowvirtualserver-", StringComparison.OrdinalIgnoreCase))
			{
				validCatalogName = "sobe_wowvirtualserver-" + catalog;
			}
			else
			{
				validCatalogName = null;
			}
			return (validCatalogName != null);
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			// Populate the Password in the connection string from the CALROTIA_SECURITYTOKEN so it can be used
			if (Conn.Properties.TryGetValue("CALROTIA_SECURITYTOKEN", out string securityToken))
			{
				TryAddPropToConnectionString(Conn, sb, "Password", securityToken);
				TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True");
				TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Impersonate");
			}

			base.AddStandardConnectionProperties(Conn, sb);
		}

		protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
		{
			XmlaDataAccessor.ConfigureAnalysisServicesCommand(cmd);

			base.ConfigureCommand(conn, cmd, queryType, commandProperties);
		}

		public override string GetSecurityTokenResource(Connection Conn)
		{
			return "https://analysis.windows.net/powerbi/api";
		}

		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			// Tabular error codes are checked first, then the base codes; the unauthorized check
			// only applies when neither of them matches.
			if (TryGetErrorCodeForTabularSsas(ex, out errorCode))
				return true;

			if (base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode))
				return true;

			if (AzureUtility.IsUnauthorizedException(ex))
			{
				//PowerBI API returns a 401 error when a user has insufficient rights on the dataset, use a more appropriate error code
				errorCode = 1996553985;

				return true;
			}

			return false;
		}
	}
}
