/*
 * Hosts a ConnectionCollectionViewModel as the window's DataContext and exposes its selection and
 * options through IConnectionManager properties that read and write straight through to it. The
 * constructor stores the application context, builds the XAML and hooks DataContextChanged before
 * handing the view model to InitialiseWindow. Whenever the DataContext changes, the window moves
 * its handlers for the view model's two request events from the old view model to the new one. A
 * connection sheet request is answered by having the current workbook update its connection
 * template sheet and returning that sheet. A pivot view request raises a UI hook, and a non-null
 * result makes the window reload the workbook's connections into the view model.
 */
using System.Windows;

using TalmeVio.Data.AnalysisServices;
using TalmeVio.Excel.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    using System.Threading.Tasks;
    using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
    using Workbook = TalmeVio.Excel.Model.Workbook;

    /// <summary>
    ///     Serialisable object form for managing connections
    /// </summary>
    public partial class ConnectionManager : Window, IConnectionManager
    {
        /// <summary>
        /// Read by the event handlers to reach the current workbook and its connection lists.
        /// </summary>
        private readonly ApplicationContext _ctx;

        /// <summary>
        ///     Constructor
        /// </summary>
        public ConnectionManager(ApplicationContext ctx)
        {
            _ctx = ctx;

            InitializeComponent();

            // Hooked before InitialiseWindow is given the view model, so a DataContext set during
            // that call already reaches the handler and gets its events wired.
            DataContextChanged += ConnectionManager_DataContextChanged;

            // Initialise the form
            this.InitialiseWindow(new ConnectionCollectionViewModel(ctx));
        }

        private void ConnectionManager_DataContextChanged
   (object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops a replaced one from still triggering sheet or
            // pivot work in this window.
            var collections = e.OldValue as ConnectionCollectionViewModel;

            if (collections != null)
            {
                collections.AddPivotViewRequired -= CollectionsVm_AddPivotViewRequired;
                collections.AddConnectionSheetRequired -= CollectionsVm_AddConnectionSheetRequired;
            }

            // The as-cast yields null for a null or differently typed DataContext, and then
            // nothing is hooked.
            collections = e.NewValue as ConnectionCollectionViewModel;

            if (collections != null)
            {
                collections.AddPivotViewRequired += CollectionsVm_AddPivotViewRequired;
                collections.AddConnectionSheetRequired += CollectionsVm_AddConnectionSheetRequired;
            }

        }

        private void CollectionsVm_AddConnectionSheetRequired(object sender,
                    EventArgsWithReturnValue<TalmeVio.Data.IConnection, TalmeVio.Model.Worksheet> e)
        {
            // If the workbook is not the Excel model Workbook, wbk is null and the
            // null-conditional call leaves e.Value null.
            var wbk = _ctx.Workbook as Workbook;
            // The sheet goes back to the view model through e.Value, which is how the event
            // returns its result.
            e.Value = (TalmeVio.Model.Worksheet)wbk?.UpdateConnectionTemplateSheet(
                        ServiceProvider.Current.GetInstance<WorkbookSet>());
        }

        private void CollectionsVm_AddPivotViewRequired(object sender, EventArgs<IConnection> e)
        {
            // The connection is passed to the hook in an object array, and any non-null return
            // counts as success.
            if (DependencyInjection.OnUiHookEvent(this, "CreatePivotDB", new object[] { e.Data }) != null)
            {
                // Reloads both connection lists so the view model reflects whatever the hook added
                // to the workbook; the returned task is already complete.
                SetConnections(_ctx.Workbook.Connections, _ctx.Workbook.RelationalConnections);
            }
        }

        /// <summary>
        ///     Get the Connections View model 
        /// </summary>
        private ConnectionCollectionViewModel CollectionsVm
        {
            // Yields null when the DataContext is not a ConnectionCollectionViewModel, and every
            // pass-through member below reads the view model through this property.
            get { return DataContext as ConnectionCollectionViewModel; }
        }

        /// <summary>
        ///     Update the connections to edit with the supplied connections
        /// </summary>
        public Task SetConnections(ConnectionCollection connections,
            RelationalConnectionCollection relationalconns)
        {
            // Set the connections
            CollectionsVm.SetConnections(connections, relationalconns);
            // The update runs synchronously, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        ///     We have to implement this for ISerialisableObjectForm
        /// </summary>
        public SerialisableObjectViewModelBase ViewModel
        {
            get { return CollectionsVm; }
        }

        /// <summary>
        ///     Returns the currently selected connection
        /// </summary>
        public Connection SelectedMultiDimensionalConnection
        {
            // Both Selected properties share one selection, so at most one of them is non-null,
            // and both are null when nothing is selected.
            get { return CollectionsVm.SelectedConnection?.Connection as Connection; }
        }

        /// <summary>
        ///     Returns the currently selected connection
        /// </summary>
        public RelationalConnection SelectedRelationalConnection
        {
            get { return CollectionsVm.SelectedConnection?.Connection as RelationalConnection; }
        }

        /// <summary>
        ///     Return/Set the property of whether to update the connections on exit
        /// </summary>
        public bool UpdateConnectionsOnExit
        {
            get { return CollectionsVm.UpdateConnectionsOnExit; }
            set { CollectionsVm.UpdateConnectionsOnExit = value; }
        }

        /// <summary>
        ///     Returns the current PickConnection state
        /// </summary>
        public bool PickConnection
        {
            get { return CollectionsVm.PickConnection; }
            set { CollectionsVm.PickConnection = value; }
        }

        /// <summary>
        /// Gets or sets the query type.
        /// </summary>
        public QueryTypes QueryType
        {
            get { return CollectionsVm.QueryType; }
            set { CollectionsVm.QueryType = value; }
        }

        /// <summary>
        /// Gets or sets the required capability.
        /// </summary>
        public DatabaseCapabilities.Capabilities? RequiredCapability
        {
            get { return CollectionsVm.RequiredCapability; }
            set { CollectionsVm.RequiredCapability = value; }
        }
    }
}
