/*
 * Backs a dialog that inserts or edits a worksheet formula against one data connection. Init wraps
 * each connection in a view model, selects the one whose ID was passed and wraps the destination
 * range. It also records whether the cell already holds a formula. Subclasses react to the choice
 * through ConnectionSelected and read the underlying connection through Connection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.Options
{
    public class InsertFormulaViewModel
        : ViewModelBase
    {
        private ConnectionViewModelBase _selectedConnection;

        public InsertFormulaViewModel(ApplicationContext ctx)
        {
            _ctx = ctx;
        }
        public virtual void Init(TalmeVio.Data.ConnectionCollection connections, TalmeVio.Model.Range destinationAddress, int connectionId)
        {
            Connections = new ObservableCollection<ConnectionViewModelBase>(connections.Select(c => new MultiDimensionalConnectionViewModel(_ctx, c)));
            // Assigning through the property runs ConnectionSelected, so subclass hooks see the
            // choice during Init; an unmatched ID yields null here.
            SelectedConnection = Connections.Where(c => c.ConnectionID == connectionId).FirstOrDefault();
            FormulaDestination = new RangeViewModel(_ctx, destinationAddress, true, null);
            // An empty formula in the destination means a new insert rather than an edit of an
            // existing one.
            IsNewLookup = destinationAddress.Formula.Length == 0;
            // The check runs after the assignments above, so those properties are already replaced
            // when the exception is raised.
            if (SelectedConnection == null)
            {
                throw new InvalidOperationException($"Cannot use the formula edit dialog as Connection {connectionId} has been removed.");
            }
        }

        public ObservableCollection<ConnectionViewModelBase> Connections
        {
            get;
            private set;
        }
            
        public ConnectionViewModelBase SelectedConnection
        {
            get
            {
                return this._selectedConnection;
            }
            set
            {
                this._selectedConnection = value;
                ConnectionSelected(value);
            }
        }

        public TalmeVio.Data.Connection Connection
        {
            get
            {
                return SelectedConnection.Connection as TalmeVio.Data.Connection;
            }
        }

        protected virtual void ConnectionSelected(ConnectionViewModelBase conn)
        {
        }

        public RangeViewModel FormulaDestination
        {
            get;
            set;
        }

        public bool IsNewLookup
        {
            get;
            private set;
        }
    }
}
