/*
 * Adapts a Data.Connection for the multidimensional connection editor by mapping the editor's
 * fields onto the connection's own fields and its property dictionary. The constructor calls
 * SetConnection first, which sets both _connection and the Properties wrapper that most other
 * members read and write. The extra-info field is redirected to a different property depending on
 * the selected connection type. Catalogs and cubes are loaded through DataEngine, filtered and
 * sorted; the last cube list is kept so IsOKEnabled can check that the chosen cube exists.
 * Choosing a published repository connection sets a flag that enables OK on its own; changing the
 * connection type clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel
{
	class MultiDimensionalConnectionViewModel : ConnectionViewModelBase
	{
		Data.Connection _connection;
		/// <summary>
		/// Last list returned by GetCubes; IsOKEnabled accepts a cube only if its name is in this
		/// list.
		/// </summary>
		private List<ConnectionCubeViewModel> _cubes;
		/// <summary>
		/// Set when a repository connection is chosen, which lets IsOKEnabled pass without server,
		/// database or cube. Cleared by a type change or by choosing a non-repository item.
		/// </summary>
		private bool _publishedConnectionOK = false;
		/// <summary>
		/// Marker stored in XL3_CONNECTION_TYPE; GetUiConnectionType reports Repository when it
		/// finds this value.
		/// </summary>
		const string _publishedConnectionKey = "webrepository";
		PublishedConnection _repositoryConnection = null;

		public MultiDimensionalConnectionViewModel(ApplicationContext ctx, Data.Connection conn)
			: base(ctx)
		{
			SetConnection(conn);
		}

		/// <summary>
		/// Removes properties that belong only to the old type before switching. PowerPivot then
		/// gets the "$Embedded$" server and the workbook's full name as Location. Types that show
		/// no server field get an empty server.
		/// </summary>
		protected internal override void SetConnectionType(object value)
		{
			if (_connection != null)
			{
				_publishedConnectionOK = false;
				
				List<string> delProps = new List<string>();
				if (_connection.Type.IsPowerPivot())
				{
					delProps.Add("Location");
				}
				else if (_connection.Type.IsSap())
				{
					delProps.AddRange(new string[] { "Provider", "Location", "Integrated Security", "Persist Security Info", "Impersonation Level", "Mode", "Protection Level", "Extended Properties" });
				}
				delProps.ForEach(p => Properties.Delete(p));

				_connection.Type = (ConnectionType)value;
				if (_connection.Type.IsPowerPivot())
				{
					Server = "$Embedded$";
					Properties.Add("Location", Workbook.FullName);
				}
				else if (!(HasServer || HasHiddenServer))
				{
					Server = "";
				}
			}
		}

		protected internal override bool? GetRequiresLogon()
		{
			return _connection?.RequiresPassword.Value;
		}

		protected internal override void SetRequiresLogon(bool? value)
		{
			if (_connection != null)
			{
				_connection.RequiresPassword = new BoolVariable(value.Value);
			}
		}

		public override string GetExtraInfo()
		{
			// Each case is a guard on the selected type; the first match picks the property that
			// backs the extra-info field. A null selected type falls through to the base
			// behaviour.
			switch (true)
			{
				case var _ when SelectedConnectionType?.IsIMS ?? false:
					return Properties["XL3_IMS_CUSTOMER"];
				case var _ when SelectedConnectionType?.IsSapHana ?? false:
					return Properties["XL3_INSTANCE_NUM"];
				case var _ when SelectedConnectionType?.IsTM1 ?? false:
					return Properties["XL3_TM1_CAM_NAMESPACE"];
				case var _ when SelectedConnectionType?.IsBritevio ?? false:
					return Properties["XL3_TENANT"];
				case var _ when SelectedConnectionType?.IsTalmeVioProxy ?? false:
					return Properties["XL3_PROXY_AUTHENTICATED_HEADER"];
				default:
					return base.GetExtraInfo();
			}
		}

		public override void SetExtraInfo(string value)
		{
			switch (true)
			{
				case var _ when SelectedConnectionType?.IsIMS ?? false:
					Properties["XL3_IMS_CUSTOMER"] = value;
					break;
				case var _ when SelectedConnectionType?.IsSapHana ?? false:
					Properties["XL3_INSTANCE_NUM"] = value;
					break;
				case var _ when SelectedConnectionType?.IsTM1 ?? false:
					Properties["XL3_TM1_CAM_NAMESPACE"] = value;
					break;
				case var _ when SelectedConnectionType?.IsTalmeVioProxy ?? false:
					Properties["XL3_PROXY_AUTHENTICATED_HEADER"] = value;
					break;
				// The current tenant is compared with the new one. When the tenant is unset or
				// different, the password and both tokens are dropped so the old tenant's
				// credentials are not reused; setting the same value keeps them.
				case var _ when SelectedConnectionType?.IsBritevio ?? false:
					var oldValue = "XL3_TENANT";
					if (!Properties.TryGetValue(oldValue, out var oldTenant) || oldTenant != value)
					{
						// clear token of old site
						Connection.Password = null;
						Properties.Remove("XL3_AUTHTOKEN");
						Properties.Remove("XL3_SECURITYTOKEN");
					}
					Properties["XL3_TENANT"] = value;
					break;
				default:
					base.SetExtraInfo(value);
					break;
			}
		}

		public override string ExtraInfoCaption
		{
			get
			{
				switch (true)
				{
					case var _ when SelectedConnectionType?.IsIMS ?? false:
						return this.GetString("IMSDatabase");
					case var _ when SelectedConnectionType?.IsSapHana ?? false:
						return this.GetString("connInstance");
					case var _ when SelectedConnectionType?.IsTM1 ?? false:
						return this.GetString("CAMNamespace");
					case var _ when SelectedConnectionType?.IsBritevio ?? false:
						return this.GetString("Tenant");
					case var _ when SelectedConnectionType?.IsTalmeVioProxy ?? false:
						return this.GetString("ProxyAuthenticatedHeader");
					default:
						return base.ExtraInfoCaption;
				}
			}
		}

		/// <summary>
		/// A Dorrilia workspace resolver turns logon on, and every other resolver turns it off.
		/// </summary>
		public override void SetResolverType(ResolverTypes type)
		{
			_connection.ResolverType = type;
			if (type == ResolverTypes.DorriliaWorkspace)
			{
				RequiresLogon = true;
			}
			else
			{
				RequiresLogon = false;
			}
		}

		public override ResolverTypes GetResolverType()
		{
			return _connection.ResolverType;
		}

		/// <summary>
		/// PowerPivot connections are left out of recent connections; a null selected type counts
		/// as saveable.
		/// </summary>
		public override bool SaveToRecentConnections => !(SelectedConnectionType?.IsPowerPivot ?? false);

		/// <summary>
		/// A missing Britevio tenant marks the extra-info field as an error. Base validation always
		/// runs first, so its messages appear even then.
		/// </summary>
		public override bool ValidateInputs()
		{
			bool hasValidInputs = true;
			if (SelectedConnectionType?.IsBritevio ?? false)
			{
				if (GetExtraInfo().IsNullOrEmpty())
				{
					ExtraInfoValidation.State = ValidationViewModel.States.Error;
					ExtraInfoValidation.Message = string.Format(this.GetString("ObjectIsRequired"), this.GetString("Tenant"));
					hasValidInputs = false;
				}
			}
			else if (SelectedConnectionType?.IsLordanor ?? false)
			{
				// Lordanor servers given as a host URL are rewritten to their Lordanor endpoint
				// before validation; the Uri constructor throws when Server is not an absolute
				// URI.
				var uri = new Uri(Server);
				if (Net.IsDorriliaHost(uri))
				{
					var controller = new Controller.Lordanor.LordanorAuthenticationController(Net.GetIHttpClient(true, false));
					var lordanorUri = controller.GetLordanorEndpointFromDorriliaUri(uri);
					Server = lordanorUri.ToString();
				}
			}

			return base.ValidateInputs() && hasValidInputs;
		}

		public override bool GetRequiresValidation()
		{
			if (SelectedConnectionType.IsPivotDefinition)
			{
				return false;
			}
			return base.GetRequiresValidation();
		}

		protected internal override string GetServerDescription()
		{
			return ObjectDescriptionHelper.GetServerDescription((Data.Connection)Connection);
		}

		protected internal override object GetConnectionType()
		{
			return _connection?.Type;
		}

		/// <summary>
		/// Checked in order: the repository marker wins, then the Dorrilia workspace resolver
		/// (returned as a ResolverTypes value), then the stored connection type.
		/// </summary>
		protected internal override object GetUiConnectionType()
		{
			if (_connection != null && _connection.Properties.ContainsKey("XL3_CONNECTION_TYPE"))
			{
				if (_connection.Properties["XL3_CONNECTION_TYPE"] == _publishedConnectionKey)
				{
					return Data.ConnectionType.Repository;
				}
			}

			if (_connection?.ResolverType == ResolverTypes.DorriliaWorkspace)
			{
				return ResolverTypes.DorriliaWorkspace;
			}

			return _connection?.Type;
		}

		protected internal override void SetConnectionID(int value)
		{
			if (_connection != null)
			{
				_connection.Id = value;
			}
		}

		protected internal override int? GetConnectionID()
		{
			return _connection?.Id;
		}

		protected internal override AuthenticationTypes? GetAuthenticationType()
		{
			return _connection?.AuthenticationType;
		}

		protected internal override void SetAuthenticationType(AuthenticationTypes value)
		{
			if (_connection != null)
			{
				_connection.AuthenticationType = value;
			}
		}

		/// <summary>
		/// A null selection stores a null database name; the property update runs even when there
		/// is no connection.
		/// </summary>
		protected internal override void SetDatabase(ConnectionDatabaseViewModel value)
		{
			if (_connection != null)
			{
				_connection.Database = new StringVariable(value?.Name);
			}
			SetDatabaseProps(_connection?.Properties, value);
		}

		protected override void SetDatabaseProps(IDictionary<string, string> props, ConnectionDatabaseViewModel value)
		{
			base.SetDatabaseProps(props, value);

			// Dorrilia catalogs carry customer and workspace IDs in their metadata, which are
			// copied into the connection properties.
			if (_connection.Type == Data.ConnectionType.Dorrilia && value.Metadata != null)
			{
				props["ANA_CUSTOMER_ID"] = value.Metadata["ANA_CUSTOMER_ID"];
				props["ANA_WORKSPACE_ID"] = value.Metadata["ANA_WORKSPACE_ID"];
			}
		}

		protected internal override ConnectionDatabaseViewModel GetDatabase()
		{
			string caption = null;
			if (_connection != null)
			{
				caption = ObjectDescriptionHelper.GetDatabaseDescription(_connection);
			}
			return new ConnectionDatabaseViewModel(_ctx, _connection?.Database?.Value, caption);
		}

		/// <summary>
		/// For IMS, the value goes into the XL3_IMS_AUTHSERVER property and the connection's server
		/// is left unchanged.
		/// </summary>
		protected internal override void SetServer(string value)
		{
			if (_connection != null)
			{
				if (SelectedConnectionType?.IsIMS ?? false)
				{
					Properties.Add("XL3_IMS_AUTHSERVER", value);
				}
				else
				{
					_connection.Server = new StringVariable(value);
				}
				if (_connection.Type == Data.ConnectionType.GenericCom && _connection.ResolverType == ResolverTypes.TalmeVioSDK)
				{
					if (_connection.Server?.Value?.StartsWith("asazure://", StringComparison.OrdinalIgnoreCase) ?? false)
					{
						SelectedConnectionType = ConnectionTypes.FirstOrDefault(c => Data.ConnectionType.PowerBiCloud.Equals(c.Type));
					}
				}
				// The tenant is the first path segment that starts with '!', without the '!'; for
				// example, the path "/!acme/models" sets ExtraInfo to "acme". Values that do not
				// parse as a URI are ignored, so partly typed input does not throw.
				if (_connection.Type == Data.ConnectionType.Lordanor)
				{
					try
					{
						var uri = new Uri(value);
						var tenant = uri.AbsolutePath.Split('/').FirstOrDefault(p => !p.IsNullOrEmpty() && p[0] == '!');
						if (tenant != null)
						{
							ExtraInfo = tenant.Substring(1);
						}
					}
					catch { }
				}
			}
		}

		protected internal override string GetServer()
		{
			if (SelectedConnectionType?.IsIMS ?? false)
			{
				return Properties["XL3_IMS_AUTHSERVER"];
			}
			return _connection?.Server?.Value;
		}

		protected internal override ConnectionCubeViewModel GetCube()
		{
			string caption = null;
			if (_connection != null)
			{
				caption = ObjectDescriptionHelper.GetCubeDescription(_connection);
			}
			return new ConnectionCubeViewModel(_ctx, _connection?.Cube?.Value, caption);
		}

		/// <summary>
		/// A null selection changes nothing. Only SapBW, Dorrilia and Qlik store a non-empty
		/// caption; Dorrilia also takes its server caption from the catalog's XL3_DISPLAY_FOLDER.
		/// </summary>
		protected internal override void SetCube(ConnectionCubeViewModel value)
		{
			if (_connection != null && value != null)
			{
				_connection.Cube = new StringVariable(value.Name);
				if (_connection.Type == Data.ConnectionType.SapBW || _connection.Type == Data.ConnectionType.Dorrilia || _connection.Type.IsQlik())
				{
					if (!value.Caption.IsNullOrEmpty())
					{
						_connection.Properties["XL3_CUBE_CAPTION"] = value.Caption;
						if (_connection.Type == Data.ConnectionType.Dorrilia)
						{
							var catprops = DataEngine.GetCatalogProps(_connection);
							_connection.Properties["XL3_SERVER_CAPTION"] = catprops["XL3_DISPLAY_FOLDER"];
						}
					}
				}
			}
		}

		/// <summary>
		/// Providers that load catalog folders on demand get an empty list here. Otherwise, the
		/// filters and the caption sort are built lazily and run when the result is enumerated.
		/// </summary>
		protected internal override System.Collections.Generic.IEnumerable<ConnectionDatabaseViewModel> GetDatabases()
		{
			if (_ctx.DataEngine.GetProviderSupportsProp(_connection, "CAT_FOLD_LOAD_ON_DEMAND"))
			{
				return new List<ConnectionDatabaseViewModel>();
			}

			IEnumerable<Dictionary<string, string>> databases = DataEngine.GetCatalogs(_connection);

			if (ResolverType == ResolverTypes.DorriliaWorkspace)
			{
				// Fix the select database if being resolved
				databases = databases.Where(db => db["CATALOG_NAME"].Equals(((Data.Connection)Connection).Database.Value, StringComparison.OrdinalIgnoreCase));
			}

			// Keeps only catalogs whose WEB_API_URL matches the server once trailing slashes are
			// removed, so ".../api/" and ".../api" count as equal.
			if (LimitTenants)
			{
				if (Data.ConnectionType.Britevio.Equals(ConnectionType))
				{
					databases = databases.Where(db => db["WEB_API_URL"].TrimEnd('/').Equals(_connection.Server.FormattedValue.TrimEnd('/')));
				}
			}

			return databases.Select(db =>
			{
				// Falls back to the connection's XL3_DATABASE_CAPTION when the catalog row has no
				// caption of its own.
				if (!db.TryGetValue("XL3_CATALOG_CAPTION", out var description))
				{
					_connection.Properties.TryGetValue("XL3_DATABASE_CAPTION", out description);
				}
				var catalog = new ConnectionDatabaseViewModel(_ctx, db["CATALOG_NAME"], description, db);
				if (db.TryGetValue("DESCRIPTION", out var tooltip))
				{
					catalog.Tooltip = tooltip;
				}
				return catalog;
			}).OrderBy(catalog => catalog.Caption, StringComparer.CurrentCultureIgnoreCase);
		}

		protected internal override IConnection GetConnection()
		{
			return _connection;
		}

		/// <summary>
		/// Properties wraps the connection's own property dictionary, so members that use
		/// Properties and members that use _connection.Properties work on the same data.
		/// </summary>
		protected internal override void SetConnection(IConnection value)
		{
			EditingObject = _connection = value as Data.Connection;
			Properties = new TalmeVio.ViewModel.BaseClasses.SyncedDictionaryCollection<string, string>(_connection.Properties);
		}

		public override DateTime? LastConnected
		{
			get
			{
				return _connection?.LastConnected;
			}
		}

		/// <summary>
		/// With no database chosen, nothing is checked and the status counts as fine.
		/// </summary>
		protected internal override bool CheckDatabaseStatus()
		{
			if (!string.IsNullOrEmpty(_connection.Database?.Value))
			{
				var statusvm = new ViewModels.Connections.ConnectionStatusViewModel(_connection);
				return statusvm.CheckStatus(false);
			}
			return true;
		}

		/// <summary>
		/// Without a database, the cache is reset to empty. Otherwise, each cube row becomes a view
		/// model with its optional type and tooltip, and it is disabled when XL3_CUBE_DISABLED
		/// parses as true. The sorted result is cached in _cubes for IsOKEnabled.
		/// </summary>
		protected internal override System.Collections.Generic.IEnumerable<ConnectionCubeViewModel> GetCubes()
		{
			if (!string.IsNullOrEmpty(_connection.Database?.Value))
			{
				List<Dictionary<string, string>> ordered = DataEngine.GetCubes(_connection);

				var cubes = ordered.Select(c =>
				{
					var cub = new ConnectionCubeViewModel(_ctx, c["CUBE_NAME"], c["CUBE_CAPTION"]);
					if (c.TryGetValue("CUBE_TYPE", out var stype))
					{
						cub.Type = stype;
					}
					if (c.TryGetValue("DESCRIPTION", out var tooltip))
					{
						cub.Tooltip = tooltip;
					}
					if (c.TryGetValue("XL3_CUBE_DISABLED", out var isDisabled) && Data.DataEngine.SchemaStringToBool(isDisabled))
					{
						cub.IsEnabled = false;
					}
					return cub;
				});

				if (OrderCubesByOrdinal && DataEngine.GetProviderSupportsProp(_connection, "XL3_CUBE_ORDINAL"))
				{
					// Dorrilia cubes are sorted by the provider's ordinal; other cubes are sorted
					// by caption. Parsing is invariant so results do not depend on locale.
					Dictionary<string, int> cubOrdinals = ordered.ToDictionary(c => c["CUBE_NAME"], c => Int32.Parse(c["XL3_CUBE_ORDINAL"], System.Globalization.CultureInfo.InvariantCulture));
					cubes = cubes.OrderBy(n => cubOrdinals[n.Name]);
				}
				else
				{
					cubes = cubes.OrderBy(n => n.Caption, StringComparer.CurrentCultureIgnoreCase);
				}

				_cubes = new List<ConnectionCubeViewModel>(cubes);
			}
			else
			{
				_cubes = new List<ConnectionCubeViewModel>();
			}
			return _cubes;
		}

		/// <summary>
		/// Filters use the "label|patterns" form of file dialogs; other types use the base list.
		/// </summary>
		internal override string[] GetFileExtensions()
		{
			if (Data.ConnectionType.AnalysisServicesLocalCube.Equals(ConnectionType))
			{
				return new string[] { "Local cube (*.cub, *.olp)|*.cub;*.olp", "All Files (*.*)|*.*" };
			}
			if (Data.ConnectionType.Excel.Equals(ConnectionType))
			{
				return new string[] { "Excel spreadsheet (*.xlsx)|*.xlsx", "Office connection (*.odc)|*.odc", "All Files (*.*)|*.*" };
			}
			return base.GetFileExtensions();
		}

		/// <summary>
		/// For Excel, the file is parsed into OLE DB connection-string pairs, and keys are matched
		/// case-insensitively. The data source becomes the server, either catalog key becomes the
		/// Catalog property, the user ID and password go to the connection, and any other key is
		/// added as a property. The server caption is the file name without its extension, so
		/// "Sales.odc" gives "Sales", and logon is then required.
		/// </summary>
		protected internal override void SetFileName(string filename)
		{
			if (Data.ConnectionType.Excel.Equals(ConnectionType))
			{
				var builder = new System.Data.OleDb.OleDbConnectionStringBuilder(DataExtensions.ParseFile(filename));
				var filebase = System.IO.Path.GetFileNameWithoutExtension(filename);
				foreach (KeyValuePair<string, object> prop in builder)
				{
					var poptype = prop.Key;
					var pvalue = prop.Value?.ToString();
					switch (poptype.ToLowerInvariant())
					{
						case "data source":
							Server = pvalue;
							break;
						case "catalog":
						case "initial catalog":
							Properties["Catalog"] = pvalue;
							break;
						case "user id":
							((Data.Connection)Connection).UserID = pvalue;
							break;
						case "password":
							((Data.Connection)Connection).Password = pvalue;
							break;
						default:
							Properties.Add(poptype, pvalue);
							break;
					}
				}

				// Always set the filename as the server caption
				Properties["XL3_SERVER_CAPTION"] = filebase;
				OnPropertyChanged("ServerDescription");

				RequiresLogon = true;
			}
			else
			{
				base.SetFileName(filename);
			}
		}

		internal override bool IsOKEnabled
		{
			get
			{
				// Server, database and cube are each required only when the form shows that field,
				// and the cube must appear in the last list from GetCubes. A chosen repository
				// connection enables OK regardless.
				return
					(
					(!HasServer || !string.IsNullOrEmpty(Server)) &&
					(!HasDatabases || Database != null) &&
					(!HasCubes || (Cube != null && _cubes != null && _cubes.Exists(c => c?.Name == Cube.Name)))
					) || _publishedConnectionOK;
			}
		}

		public override PublishedConnection GetRepositoryConnection()
		{
			return _repositoryConnection;
		}

		public override void AcceptEdit()
		{
			base.AcceptEdit();
		}

		/// <summary>
		/// A repository item adds the marker, writes the web connection settings through
		/// WorkbookController, and keeps the published connection for GetRepositoryConnection. Any
		/// other item removes the three web-connection properties and clears the flag.
		/// </summary>
		internal override void SetPublishedConnection(ViewModelBase selectedItem)
		{
			if (selectedItem is RepositoryConnectionItemViewModel publishedConnection)
            {
				Properties.Add("XL3_CONNECTION_TYPE", _publishedConnectionKey);
				new WorkbookController(_ctx.Workbook, DataEngine).UpdateWebConnection((Data.Connection)Connection, publishedConnection.Server, publishedConnection.Path, publishedConnection.IsSharepoint ? "1" : "0", publishedConnection.PublishedConnection.Xml, false, true);
				_repositoryConnection = publishedConnection.PublishedConnection;
				_publishedConnectionOK = true;
			}
            else
            {
				Properties.Delete("XL3_WEB_CONNECTION_SERVER");
				Properties.Delete("XL3_WEB_CONNECTION_PATH");
				Properties.Delete("XL3_WEB_CONNECTION_SHAREPOINT");
				_publishedConnectionOK = false;
			}
		}

		/// <summary>
		/// Only Analysis Services, Britevio and generic ODBO connections allow a pivot view.
		/// </summary>
		public override bool CanAddPivotView => _connection.Type == Data.ConnectionType.AnalysisServices
												|| _connection.Type == Data.ConnectionType.Britevio
												|| _connection.Type == Data.ConnectionType.GenericOdbo;

		/// <summary>
		/// Only Dorrilia cubes are eligible for ordinal ordering, and GetCubes also requires the
		/// provider to support XL3_CUBE_ORDINAL.
		/// </summary>
		private bool OrderCubesByOrdinal => _connection?.Type == Data.ConnectionType.Dorrilia;
	}
}
