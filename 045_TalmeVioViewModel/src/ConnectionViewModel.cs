/*
 * Presents one editable connection through three inner view models (multidimensional, relational
 * and ambiguous) and routes nearly every member to whichever of them is current. SetConnectionType
 * picks the current one from a type value, so it decides which settings the UI reads and writes.
 * Both constructors call it once, so a current view model exists before any forwarding member
 * runs. Property changes of the inner view models are relayed to bindings on this object, and a
 * connection chosen in the ambiguous view model becomes this object's Connection. A command lets
 * the user bind the custom connection string to a picked range.
 */
using System.Collections.Generic;
using System.Windows.Input;

using TalmeVio.Data;
using TalmeVio.Extensions;
using IConnection = TalmeVio.Data.IConnection;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.ViewModel
{
	public class ConnectionViewModel : ConnectionViewModelBase
	{
		/// <summary>
		/// The three inner view models are all built in the constructor and kept for the life of
		/// this object; only one of them is current at a time.
		/// </summary>
		private MultiDimensionalConnectionViewModel _mdConn;

		private RelationalConnectionViewModel _relConn;

		private AmbiguousConnectionViewModel _ambConn;

		/// <summary>
		/// Assigned only in SetConnectionType. Most members below forward to it, which is why both
		/// constructors set a type before returning.
		/// </summary>
		private ConnectionViewModelBase _CurrentConnection;

		public ICommand PickConnectionRange { get; set; }

		public ConnectionViewModel(ApplicationContext ctx, IConnection connection)
			: base(ctx)
		{
			// The connection goes to the inner view model matching its class, and the other one
			// gets a new empty connection, so neither field is ever null.
			_mdConn = new MultiDimensionalConnectionViewModel(ctx, connection as TalmeVio.Data.Connection ?? new TalmeVio.Data.Connection());
			_relConn = new RelationalConnectionViewModel(ctx, connection as TalmeVio.Data.RelationalConnection ?? new TalmeVio.Data.RelationalConnection());
			_ambConn = new AmbiguousConnectionViewModel();
			// Property changes of these two view models are relayed under the same name so
			// bindings on this object refresh. The ambiguous view model is handled separately
			// because only its Connection is taken over.
			_mdConn.PropertyChanged += conn_PropertyChanged;
			_relConn.PropertyChanged += conn_PropertyChanged;
			_ambConn.PropertyChanged += _ambConn_PropertyChanged;
			_ambConn.ConnectionSelected += _ambConn_ConnectionSelected;
			// With no connection, the multidimensional view model's type decides the starting
			// view. It is forced to TM1 first when the license check reports the TM1 add-in.
			if (connection == null)
			{
				if (_ctx.LicenseCheck != null && _ctx.LicenseCheck.IsTM1VisAddin)
				{
					_mdConn.ConnectionType = TalmeVio.Data.ConnectionType.TM1;
				}

				SetConnectionType(_mdConn.GetConnectionType());
			}
			else
			{
				// An existing connection starts on the view model matching its class; any other
				// IConnection kind falls to the relational view model's type.
				SetConnectionType((connection is TalmeVio.Data.Connection) ? _mdConn.GetConnectionType() : _relConn.GetConnectionType());
			}

			PickConnectionRange = new RelayCommand(delegate
			{
				OnPickConnectionRange();
			});
		}

		/// <summary>
		/// The view model of a connection a Vue request loads by its id (ConnectionVueController.GetConnection), in the
		/// request's core, with the workbook objects that use it.
		/// </summary>
		public ConnectionViewModel(VueCore core, IConnection connection, IReadOnlyList<object> usageStats, Dictionary<string, string> query)
			: this(core.Application, connection)
		{
			// Core is set only here, so an object made by the other constructor has a null Core
			// and therefore a null Id.
			Core = core;
			UsageStats = usageStats;
		}

		public VueCore Core { get; }

		/// <summary>
		/// The id a Vue request asked for the connection by.
		/// </summary>
		public string Id => Core?.ConnectionDefinition.ConnectionId;

		public IReadOnlyList<object> UsageStats { get; }

		private void _ambConn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// A null property name means all properties changed, so it is treated like a
			// Connection change: the selected connection is copied over and OnConnectionSelected
			// runs, as on the ConnectionSelected event.
			if (e.PropertyName == nameof(Connection) || e.PropertyName == null)
			{
				Connection = _ambConn.Connection;
				OnConnectionSelected();
			}
		}

		private void _ambConn_ConnectionSelected(object sender, System.EventArgs e)
		{
			Connection = _ambConn.Connection;
			OnConnectionSelected();
		}

		private void conn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e.PropertyName);
		}

		/// <summary>
		/// Preselects the range of the current custom connection string when that string is
		/// range-bound, then shows the range picker. On OK the string is replaced with a new range
		/// variable; a cancelled or null dialog result leaves it unchanged.
		/// </summary>
		private void OnPickConnectionRange()
		{
			Range curSel = null;
			Range range = null;
			if (CustomConnectionString is StringRangeVariable)
			{
				curSel = (CustomConnectionString as StringRangeVariable).Range;
			}

			if (Forms.FormExtensions.ShowDialog(delegate (Forms.IRangePicker f)
			{
				f.Selection = curSel;
			}, delegate (Forms.IRangePicker f)
			{
				range = f.Selection;
			}).GetValueOrDefault())
			{
				CustomConnectionString = new StringRangeVariable(range);
			}
		}

		protected internal override void SetConnectionType(object value)
		{
			// The value is typed object, so it is compared with OdcFileConnection by reference.
			// For example, TM1 (a ConnectionType) selects the multidimensional view model, the
			// OdcFileConnection marker selects the ambiguous one, and anything else, null
			// included, selects the relational one. The chosen view model then receives the same
			// value.
			_CurrentConnection = ((value == ConnectionViewModelBase.OdcFileConnection) ? ((ConnectionViewModelBase)_ambConn) : ((!(value is TalmeVio.Data.ConnectionType)) ? ((ConnectionViewModelBase)_relConn) : ((ConnectionViewModelBase)_mdConn)));
			_CurrentConnection.SetConnectionType(value);
		}

		/// <summary>
		/// Like most members below, this keeps no state of its own. It answers from the inner view
		/// model that SetConnectionType chose last, so switching the type changes every answer at
		/// once.
		/// </summary>
		protected internal override object GetConnectionType()
		{
			return _CurrentConnection.GetConnectionType();
		}

		protected internal override object GetUiConnectionType()
		{
			return _CurrentConnection.GetUiConnectionType();
		}

		protected internal override int? GetConnectionID()
		{
			return _CurrentConnection.GetConnectionID();
		}

		protected internal override AuthenticationTypes? GetAuthenticationType()
		{
			return _CurrentConnection.GetAuthenticationType();
		}

		protected internal override void SetAuthenticationType(AuthenticationTypes value)
		{
			_CurrentConnection.SetAuthenticationType(value);
		}

		public override bool IsSapHana => _CurrentConnection.IsSapHana;

		public override bool IsSapHanaMultiTenant
		{
			get
			{
				return _CurrentConnection.IsSapHanaMultiTenant;
			}
			set
			{
				_CurrentConnection.IsSapHanaMultiTenant = value;
			}
		}

		public override string SapHanaDatabase
		{
			get
			{
				return _CurrentConnection.SapHanaDatabase;
			}
			set
			{
				_CurrentConnection.SapHanaDatabase = value;
			}
		}

		protected internal override bool? GetRequiresLogon()
		{
			return _CurrentConnection.GetRequiresLogon();
		}

		protected internal override void SetRequiresLogon(bool? value)
		{
			_CurrentConnection.SetRequiresLogon(value);
		}

		/// <summary>
		/// Writes the inner view model's IsConnected property directly instead of calling a setter
		/// method on it.
		/// </summary>
		internal override void SetIsConnected(bool isConnected)
		{
			_CurrentConnection.IsConnected = isConnected;
		}

		protected internal override void SetConnectionID(int value)
		{
			_CurrentConnection.SetConnectionID(value);
		}

		protected internal override ConnectionDatabaseViewModel GetDatabase()
		{
			return _CurrentConnection.GetDatabase();
		}

		protected internal override void SetDatabase(ConnectionDatabaseViewModel value)
		{
			_CurrentConnection.SetDatabase(value);
		}

		protected internal override System.Collections.Generic.IEnumerable<ConnectionDatabaseViewModel> GetDatabases()
		{
			return _CurrentConnection.GetDatabases();
		}

		protected internal override void SetFileName(string filename)
		{
			_CurrentConnection.SetFileName(filename);
		}

		public override bool SaveToRecentConnections => _CurrentConnection.SaveToRecentConnections;

		internal override void SetPublishedConnection(ViewModelBase selectedItem)
		{
			_CurrentConnection.SetPublishedConnection(selectedItem);
		}

		public override IVariable<string> GetCustomConnectionString()
		{
			return _CurrentConnection.GetCustomConnectionString();
		}

		public override void SetCustomConnectionString(IVariable<string> value)
		{
			_CurrentConnection.SetCustomConnectionString(value);
		}

		public override void SetExtraInfo(string value)
		{
			_CurrentConnection.SetExtraInfo(value);
		}

		internal override string[] GetFileExtensions()
		{
			return _CurrentConnection.GetFileExtensions();
		}

		public override string GetExtraInfo()
		{
			return _CurrentConnection.GetExtraInfo();
		}

		public override string ExtraInfoCaption => _CurrentConnection.ExtraInfoCaption;

		public override bool GetUseConnectionStringOverride()
		{
			return _CurrentConnection.GetUseConnectionStringOverride();
		}

		public override void SetUseConnectionStringOverride(bool value)
		{
			_CurrentConnection.SetUseConnectionStringOverride(value);
		}

		public override ResolverTypes GetResolverType()
		{
			return _CurrentConnection.GetResolverType();
		}

		public override void SetResolverType(ResolverTypes type)
		{
			_CurrentConnection.SetResolverType(type);
		}

		protected internal override string GetServer()
		{
			return _CurrentConnection.GetServer();
		}

		protected internal override string GetServerDescription()
		{
			return _CurrentConnection.GetServerDescription();
		}

		protected internal override void SetServer(string value)
		{
			_CurrentConnection.SetServer(value);
		}

		protected internal override void SetConnection(IConnection value)
		{
			// ConnectionType is assigned from the value's own Type before the value is forwarded;
			// other IConnection kinds keep the current type.
			if (value is TalmeVio.Data.Connection)
			{
				ConnectionType = (value as TalmeVio.Data.Connection).Type;
			}
			else if (value is TalmeVio.Data.RelationalConnection)
			{
				ConnectionType = (value as TalmeVio.Data.RelationalConnection).Type;
			}

			_CurrentConnection.SetConnection(value);
		}

		public override System.DateTime? LastConnected => _CurrentConnection.LastConnected;

		protected internal override IConnection GetConnection()
		{
			return _CurrentConnection.GetConnection();
		}

		public override void AcceptEdit()
		{
			_CurrentConnection.AcceptEdit();
		}

		public override void CancelEdit()
		{
			// Unlike the other members, cancelling reaches all three inner view models, so edits
			// made under a type that is no longer current are discarded too.
			_mdConn.CancelEdit();
			_relConn.CancelEdit();
			_ambConn.CancelEdit();
		}

		protected internal override ConnectionCubeViewModel GetCube()
		{
			return _CurrentConnection.GetCube();
		}

		protected internal override void SetCube(ConnectionCubeViewModel value)
		{
			_CurrentConnection.SetCube(value);
		}

		protected internal override System.Collections.Generic.IEnumerable<ConnectionCubeViewModel> GetCubes()
		{
			return _CurrentConnection.GetCubes();
		}

		protected internal override bool CheckDatabaseStatus()
		{
			return _CurrentConnection.CheckDatabaseStatus();
		}

		public override SyncedDictionaryCollection<string, string> Properties
		{
			get
			{
				return _CurrentConnection.Properties;
			}
			set
			{
				_CurrentConnection.Properties = value;
			}
		}

		/// <summary>
		/// The copy comes only from the current inner view model.
		/// </summary>
		internal override IConnection CreateConnectionCopy()
		{
			return _CurrentConnection.CreateConnectionCopy();
		}

		internal override bool IsOKEnabled => _CurrentConnection.IsOKEnabled;

		public override PublishedConnection GetRepositoryConnection()
		{
			return _CurrentConnection.GetRepositoryConnection();
		}

		public override ValidationViewModel ExtraInfoValidation => _CurrentConnection.ExtraInfoValidation;

		public override bool ValidateInputs()
		{
			return _CurrentConnection.ValidateInputs();
		}

		public override bool GetRequiresValidation()
		{
			return _CurrentConnection.GetRequiresValidation();
		}

		public override bool CanAddPivotView => _CurrentConnection.CanAddPivotView;

		public override bool LimitTenants
		{
			get
			{
				return _CurrentConnection.LimitTenants;
			}
			set
			{
				_CurrentConnection.LimitTenants = value;
			}
		}
	}
}
