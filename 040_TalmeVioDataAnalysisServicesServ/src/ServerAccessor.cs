/*
 * Builds an Analysis Services connection string from a Connection and uses it to list role names.
 * GetRoles connects through the virtual GetAdomdConnectionString, so an override changes how roles
 * are read too, and the constructor's culture sets the locale identifier in every string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AnalysisServices;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.Server;

public class ServerAccessor : IServerAccessor
{
	private CultureInfo CurrentCulture;

	public ServerAccessor(CultureInfo currentCulture)
	{
		CurrentCulture = currentCulture;
	}

	public List<string> GetRoles(Connection Conn, bool IncludeServerRoles, bool IncludeDatabaseRoles)
	{
		using Microsoft.AnalysisServices.Server server = new Microsoft.AnalysisServices.Server();
		server.Connect(GetAdomdConnectionString(Conn));
		IEnumerable<Role> serverRoles = (IncludeServerRoles ? server.Roles.Cast<Role>() : Enumerable.Empty<Role>());
		// The database is indexed by Conn.Database.Value only when database roles are requested.
		IEnumerable<Role> databaseRoles = (IncludeDatabaseRoles ? server.Databases[Conn.Database.Value].Roles.Cast<Role>() : Enumerable.Empty<Role>());
		// A name that is both a server and a database role appears once; with both flags false the
		// list is empty.
		return serverRoles.Concat(databaseRoles).Select((Role r) => r.Name).Distinct()
			.ToList();
	}

	public virtual string GetAdomdConnectionString(Connection Conn)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("Data Source=" + Conn.Server.Value + ";Catalog=" + Conn.Database.Value + ";Application Name=TalmeVio;LocaleIdentifier=" + CurrentCulture.LCID.ToString() + ";");
		if (Conn.RequiresPassword.Value)
		{
			stringBuilder.Append("User ID=" + Conn.UserID + ";Password=" + Conn.Password + ";");
		}
		foreach (KeyValuePair<string, string> property in Conn.Properties)
		{
			// Properties with empty values, or keys starting with xl3 in any case, are left out.
			if (!string.IsNullOrEmpty(property.Value) && !property.Key.StartsWith("xl3", StringComparison.InvariantCultureIgnoreCase))
			{
				stringBuilder.Append(property.Key + "=" + property.Value + ";");
			}
		}
		// If the caller's key exists with an empty value, it is skipped above and this default is
		// not added either, so the setting is absent.
		if (!Conn.Properties.ContainsKey("MDX Compatibility"))
		{
			stringBuilder.Append("MDX Compatibility=2;");
		}
		return stringBuilder.ToString();
	}
}
