/*
 * Opens ADOMD connections to a cloud XMLA endpoint and prepares each command the same way as for
 * Analysis Services. When the connection carries an XL3_SECURITYTOKEN property, that token is sent
 * as the password. Exceptions are mapped to error codes by trying three checks in a fixed order.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;
using TalmeVio.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.AzureCommon;
using System.Data.OleDb;
using TalmeVio.Resources;
using System.Globalization;
using TalmeVio.Data.AnalysisServices.Xmla;
using Serilog;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace TalmeVio.Data.XmlaDataAccessors.PowerBI
{
	public class PowerBIXmlaDataAccessor : AdomdDataAccessor
	{
		public PowerBIXmlaDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
		{
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			// Use security token to login.
			if (Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string token))
			{
				// The token goes in as Password together with two related settings, and this
				// happens before the base properties are appended.
				TryAddPropToConnectionString(Conn, sb, "Password", token);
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
			// Returns the same fixed resource string for every connection; Conn is not read.
			return "https://analysis.windows.net/powerbi/api";
		}
		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			if (TryGetErrorCodeForTabularSsas(ex, out errorCode))
				return true;

			if (base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode))
				return true;

			// Runs only when neither the tabular nor the base mapping recognized the exception,
			// and turns an unauthorized failure into UnauthorisedException; anything else returns
			// false.
			if (AzureUtility.IsUnauthorizedException(ex))
			{
				errorCode = (int)TalmeVioErrorCodes.UnauthorisedException;
				return true;
			}

			return false;
		}
	}
}
