/*
 * Drives a dialog that edits connection properties, either as a plain string dictionary or as a
 * dictionary of string variables. Variables are edited through PropertyVariableItem rows, which
 * AcceptEdit writes back in row order. For a Connection, accepting also retries and resets the
 * engine's connection state and then tests it. The dialog closes only if catalogs and a
 * last-update value come back, and otherwise throws. The command timeout toggle and value are both
 * stored in Connection.CommandTimeout.
 */
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class ConnectionPropertiesEditorViewModel : SerialisableObjectViewModelBase
    {
        public override string HelpUrl => "https://help.example/connect-to-your-data";

        /// <summary>
        /// One editable row that pairs a property key with a StringRangeViewModel built from the
        /// context resolved from the service provider.
        /// </summary>
        public class PropertyVariableItem
        {
            public PropertyVariableItem()
            {
                Value = new StringRangeViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), new StringVariable(), true, null);
            }

            public PropertyVariableItem(string key, IVariable<string> value)
            {
                Key = key;
                Value = new StringRangeViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), value, true, null);
            }

            public string Key { get; set; }
            public StringRangeViewModel Value { get; set; }
        }
        public ConnectionPropertiesEditorViewModel(ApplicationContext ctx, SyncedDictionaryCollection<string, string> properties)
            : base(ctx)
        {
            Properties = properties;
            // EditingObject is set to DummyEditingObject instead of the property dictionary.
            EditingObject = DummyEditingObject;
        }

        public ConnectionPropertiesEditorViewModel(ApplicationContext ctx, SyncedDictionaryCollection<string, IVariable<string>> properties)
            : base(ctx)
        {
            PropertyVariables = properties;
            PropertyVariablesCollection = new ObservableCollection<PropertyVariableItem>(PropertyVariables.Select(p => new PropertyVariableItem(p.Key, p.Value)));
            EditingObject = DummyEditingObject;
        }


        /// <summary>
        /// Always false, so the dialog offers no cancel.
        /// </summary>
        public bool IsCancelVisible => false;
        public IConnection Connection { get; set; }

        /// <summary>
        /// True when a timeout value exists. Turning it on stores CommandTimeout, which reads 0
        /// while the value was null, so the stored timeout becomes 0. Turning it off stores null.
        /// </summary>
        public bool UseCustomCommandTimeout
        {
            get { return Connection.CommandTimeout.HasValue; }
            set
            {
                if (UseCustomCommandTimeout != value)
                {
                    Connection.CommandTimeout = value ? (int?)CommandTimeout : null;
                    OnPropertyChanged(() => UseCustomCommandTimeout);
                    OnPropertyChanged(() => CommandTimeout);
                }
            }
        }

        public int CommandTimeout
        {
            get { return Connection.CommandTimeout.GetValueOrDefault(0); }
            set
            {
                if (CommandTimeout != value)
                {
                    // Setting any value, including 0, also turns the custom timeout on, so both
                    // properties raise change.
                    Connection.CommandTimeout = value;
                    OnPropertyChanged(() => CommandTimeout);
                    OnPropertyChanged(() => UseCustomCommandTimeout);
                }
            }
        }

        public override void AcceptEdit()
        {
            //since we are using cached values on saving the value must be accepted first
            if (UsePropertyVariables)
            {
                // Rows replace the dictionary's contents in row order, using each row's cached
                // variable.
                PropertyVariables.Clear();

                foreach (var item in PropertyVariablesCollection)
                {
                    PropertyVariables.Add(item.Key, item.Value.GetCachedVariable());
                }
            }

            if (Connection is Connection)//Seems a hacky way to detect a connection string change / saml authentication etc
            {
                Connection connection = (Connection)Connection;
                // Store the value in local variable temporarily
                string tokenValue = null;
                // The security token is read before the engine calls and written back after
                // CloseConnection when it is non-empty.
                connection.Properties.TryGetValue("XL3_SECURITYTOKEN", out tokenValue);
                //Retry failed connections
                _ctx.DataEngine.RetryAllConnections();
                //Clear previous connection cache
                _ctx.DataEngine.CloseConnection(connection);
                // Retrain the property value
                if (!string.IsNullOrEmpty(tokenValue))
                {
                    connection.Properties["XL3_SECURITYTOKEN"] = tokenValue;
                }
                _ctx.DataEngine.ClearCache(connection);
                //Test the connection
                var databases = _ctx.DataEngine.GetCatalogs(connection, null);
                //there does not appear to be any other way to detect that this is a XMLA connection without the value being stored somewhere apart from the udf uri?
                var lastupdate = _ctx.DataEngine.GetCubeProp(connection, "LAST_DATA_UPDATE");
                if (!_ctx.DataEngine.GetProviderSupportsProp(connection, "LAST_DATA_UPDATE"))
                    lastupdate = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);

                // No catalogs or no last-update value throws the localized connection error, and
                // the view is not closed.
                if (databases.Count == 0 || string.IsNullOrEmpty(lastupdate))
                    throw new Exception(TextResources.GetString("ErrorConnection"));
            }

            CloseView(true);
        }

        /// <summary>
        /// The mode depends on the constructor: only the variable constructor sets
        /// PropertyVariables.
        /// </summary>
        public bool UsePropertyVariables => PropertyVariables != null;

        #region Properties
        public SyncedDictionaryCollection<string, string> Properties { get; set; }
        public SyncedDictionaryCollection<string, IVariable<string>> PropertyVariables { get; set; }
        public ObservableCollection<PropertyVariableItem> PropertyVariablesCollection { get; set; }
        #endregion
    }
}
