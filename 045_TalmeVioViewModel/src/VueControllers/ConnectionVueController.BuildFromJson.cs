/*
 * Builds a ConnectionViewModel from a request, trying three sources in turn. It first looks for an
 * existing workbook connection by tabId and connId, then for the connection of a data-sourced
 * object matched by objectId across all worksheets. Failing both, it reads a JSON connection
 * definition, which covers type, server, resolver, properties, logon, credentials, Excel range and
 * connection string. That path then either binds a repository file or connects and selects the
 * database and cube. Only the JSON path stores the result in ConnectionViewModel.
 */
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Data;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Utility;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TalmeVio.ViewModel.VueControllers
{
	public abstract partial class ConnectionVueController : VueController
	{
		public async Task<ConnectionViewModel> BuildConnectionFromJson(Dictionary<string,string> query,string json, bool authorise)
		{
			// If the workbook or the indexed connection is null, control falls through to the
			// objectId lookup and then to the JSON definition.
			if (query.ContainsKey("tabId") && query.ContainsKey("connId") && !string.IsNullOrEmpty(query["connId"]))
			{
				Workbook workbook = this._ctrl.GetWorkbook(query);
				if (workbook != null)
				{
					// A non-numeric connId makes this throw rather than fall through.
					int connId = int.Parse(query["connId"], CultureInfo.InvariantCulture);
					TalmeVio.Data.Connection connection = workbook.Connections[connId];
					if (connection != null)
					{
						return new ConnectionViewModel(base.dhl, connection);
					}
				}
			}
			if (query.ContainsKey("objectId") && query["objectId"] != null)
			{
				Workbook workbook = this._ctrl.GetWorkbook(query);
				if (workbook != null)
				{
					// A malformed objectId throws here.
					Guid objGuid = new Guid(query["objectId"]);
					// Objects that do not implement IGuidObject are skipped, and the first object
					// in worksheet order whose Guid matches wins.
					IDataSourcedObject dataSourcedObject = ((from ws in workbook.Worksheets
					from o in ws.DataSourcedObjects
					select new { ws, o }).Where(a =>
					{
						IGuidObject guidObject = a.o as IGuidObject;
						return guidObject != null && guidObject.Guid == objGuid;
					}).Select(a => a.o)).FirstOrDefault();
					if (dataSourcedObject != null)
					{
						return new ConnectionViewModel(base.dhl, dataSourcedObject.Report.Connection);
					}
				}
			}
			dynamic d = JsonConvert.DeserializeObject(json);
			ConnectionViewModel viewModel = new ConnectionViewModel(base.dhl, null)
			{
				AutoLoadCubesIfOnlyOneDatabase = false
			};
			if (HasProperty(d, "connId"))
			{
				viewModel.ConnectionID = d.connId;
			}
			RelationalConnectionType relationalType;
			// The relational check runs first, and a definition matching neither check leaves the
			// connection type unset.
			if (this.IsRelationalConnectionDef(d, out relationalType))
			{
				viewModel.SetConnectionType(relationalType);
			}
			else
			{
				ConnectionType dimensionType;
				if (this.IsDimensionConnectionDef(d, out dimensionType))
				{
					viewModel.SetConnectionType(dimensionType);
				}
			}
			viewModel.Server = d.server.name;
			ResolverTypes resolverType;
			// An unrecognised resolver type string leaves ResolverType at its existing value.
			if (System.Enum.TryParse<ResolverTypes>((string)d.resolverType.type, out resolverType))
			{
				viewModel.ResolverType = resolverType;
			}
			if (d.properties != null)
			{
				this.AddConnectionProperties(viewModel, d.properties, d.propertiesNonPersistedKeys);
			}
			viewModel.LimitTenants = false;
			// A missing or null requireslogon makes this cast fail.
			viewModel.RequiresLogon = (bool)d.requireslogon;
			if (viewModel.RequiresLogon.Value)
			{
				string userId = (string)d.userId;
				if (!userId.IsNullOrEmpty())
				{
					viewModel.Connection.Username = userId;
				}
			}
			// authenticationtype arrives as a string holding the enum's integer value, for example
			// "2" becomes (AuthenticationTypes)2.
			viewModel.AuthenticationType = (AuthenticationTypes)int.Parse((string)d.authenticationtype);
			viewModel.ExtraInfo = d.extrainfo;
			// The SAP HANA fields are read only when IsUploadedConnection accepts the raw JSON.
			if (IsUploadedConnection(json))
			{
				viewModel.IsSapHanaMultiTenant = (bool)d.isSapHanaMultiTenant;
				viewModel.SapHanaDatabase = d.sapHanaDatabase;
			}
			if (viewModel.Connection is TalmeVio.Data.Connection dataConnection)
			{
				// Excel connections are forced to require logon and go through interactive
				// sign-in, so any userId and password in the JSON are not applied to them.
				if (dataConnection.Type == ConnectionType.Excel)
				{
					viewModel.RequiresLogon = true;
					DataAccessAuthenticationChecker access = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
					// The sign-in runs on the dispatcher of the calling thread, which is awaited
					// before continuing.
					await Dispatcher.CurrentDispatcher.InvokeAsync(new System.Action(() => access.TryAccessWithInteractiveSignIn(viewModel.Connection)));
				}
				else
				{
					if (!string.IsNullOrEmpty((string)d.userId))
					{
						dataConnection.UserID = d.userId;
						this.SaveUserName(dataConnection, (string)d.userId);
					}
					if (!string.IsNullOrEmpty((string)d.password))
					{
						dataConnection.Password = d.password;
					}
				}
			}
			if (RelationalConnectionType.Excel.Equals(viewModel.ConnectionType) && d.excelrange != null)
			{
				// Any failure while reading or checking the range is swallowed, leaving
				// ExcelConnectionRange unchanged.
				try
				{
					dynamic excelRange = d.excelrange;
					RangeViewModel rangeViewModel = new RangeViewModel(base.dhl, true);
					rangeViewModel.CheckTypedAddress((string)excelRange.range.address);
					viewModel.ExcelConnectionRange.SetRange(rangeViewModel.Range);
				}
				catch
				{
				}
			}
			ConnectionTypeViewModel connectionType = new ConnectionTypeViewModel(base.dhl, viewModel.ConnectionType, viewModel.ResolverType);
			viewModel.UseConnectionStringOverride = (bool)d.useConnectionStringOverride;
			bool hasOverrideString = viewModel.UseConnectionStringOverride && d.customConnectionString != null;
			// When the type always has a custom connection string, it is read even if the override
			// is off or the value is null.
			if (hasOverrideString || connectionType.HasCustomConnectionString)
			{
				viewModel.CustomConnectionString = this.GetRangeVariableFromJson<IVariable<string>>(d.customConnectionString);
			}
			ConnectionType? nonRelationalType = viewModel.ConnectionType as ConnectionType?;
			// ConnectionType may hold a relational or a dimension type, and only the
			// non-relational File type takes the repository branch.
			bool isFileConnection = nonRelationalType != null && nonRelationalType.GetValueOrDefault() == ConnectionType.File;
			if (isFileConnection)
			{
				string name = (string)d.server.name;
				bool isOnlineRepository = false;
				// For file connections the server name and database name become the repository
				// name and file path, and no connect is attempted.
				RepositoryFile file = new RepositoryFile
				{
					Path = (string)d.database.name
				};
				RepositoryConnectionItemViewModel repositoryConnectionItemViewModel = new RepositoryConnectionItemViewModel(base.dhl, name, isOnlineRepository, file);
				viewModel.SetPublishedConnection(repositoryConnectionItemViewModel);
			}
			else
			{
				// Properties are copied from the connection only after a successful authorised
				// connect.
				if (viewModel.Connection != null && authorise)
				{
					await this.Connect(viewModel, query);
					viewModel.Properties = new SyncedDictionaryCollection<string, string>(viewModel.Connection.Properties);
				}
				// The database and cube are still applied when authorise is false.
				await this.SetDatabaseAndCube(viewModel, d);
				this.AddRecentServer(viewModel.ConnectionType, viewModel.Server);
			}
			this.ConnectionViewModel = viewModel;
			return viewModel;
		}

		/// <summary>
		/// Selects the database and then the cube that the definition names (database.name,
		/// cube.name, as GetConnectionInfoJson writes them). A missing or empty name leaves that
		/// choice as the connection has it.
		/// </summary>
		protected async Task SetDatabaseAndCube(ConnectionViewModel vm, dynamic d)
		{
			// The database is set before the cube is read, so that vm.Cubes reflects the chosen
			// database. For example, a name "Sales" that is absent from vm.Databases is selected
			// as a new entry with "Sales" for both arguments.
			string database = HasProperty(d, "database") ? (string)d.database.name : null;
			if (!string.IsNullOrEmpty(database))
			{
				await vm.SetDatabaseAsync(vm.Databases.FirstOrDefault(db => db.Name == database) ?? new ConnectionDatabaseViewModel(dhl, database, database));
			}
			string cube = HasProperty(d, "cube") ? (string)d.cube.name : null;
			if (!string.IsNullOrEmpty(cube))
			{
				vm.Cube = vm.Cubes?.OfType<ConnectionCubeViewModel>().FirstOrDefault(c => c.Name == cube) ?? new ConnectionCubeViewModel(dhl, cube, cube);
			}
		}
	}
}
