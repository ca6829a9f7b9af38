/*
 * Drives the insert-lookup dialog on top of the shared formula-insertion base. Init and each
 * connection change rebuild the cube slice editor for the workbook connection whose id matches the
 * selected one, so the slice targets the current connection. WritebackSupported is re-announced
 * for the new connection each time, and Slice hands the edited slice to the caller.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.Options;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
    public class InsertLookupViewModel : InsertFormulaViewModel
    {
		public override string HelpUrl => @"https://help.example/lookup";

		public InsertLookupViewModel( ApplicationContext ctx ) : base( ctx )
        {
            InitialiseViewModel();
        }

        void InitialiseViewModel()
        {
        }

		/// <summary>
		/// Runs after base.Init and reads SelectedConnection; the notifications at the end let
		/// bindings pick up the values set here.
		/// </summary>
		public void Init( ConnectionCollection connections, Range destinationAddress, int connectionId, bool writeable, CubeSlice slice )
        {
            base.Init( connections, destinationAddress, connectionId );

		    UpdateHierarchiesForConnection(slice);

            InsertWriteable = writeable;
            InsertLookupSlice.CanUserPickRange = true;
            OnPropertyChanged( nameof(Connections) );
            OnPropertyChanged( nameof(IsNewLookup) );
            OnPropertyChanged( nameof(WritebackSupported) );
        }

        private void UpdateHierarchiesForConnection(CubeSlice slice)
        {
			// Looks up the workbook connection whose Id equals the selected ConnectionID; when
			// nothing matches, the slice editor is built with a null connection.
			var connection = SelectedConnection.Workbook.Connections.Where(x => x.Id == SelectedConnection.ConnectionID).FirstOrDefault();

			CreateLookupSlice( slice, connection );
        }

        private void CreateLookupSlice(CubeSlice slice, Data.Connection con)
        {
            // A null slice makes the editor start empty.
            if (slice == null)
                slice = new CubeSlice();

            try
            {
                // Could throw some strange exception if the connection didn't have the dimension
                InsertLookupSlice = new CubeSliceViewModel(_ctx, con, slice, null, null, null, null, null, null, true,
                                                           true, true);
            }
            catch (System.NullReferenceException)
            {
                // Just clear it if there's an error.
                InsertLookupSlice = new CubeSliceViewModel(_ctx, con, new CubeSlice(), null, null, null, null, null, null, true,
                                                           true, true);
            }
        }

        public CubeSlice Slice => InsertLookupSlice.Slice;

        public bool WritebackSupported
        {
            get
            {
                // Writeback needs both the application setting and the database capability; a
                // connection that is not a Data.Connection reaches the capability check as null.
                if (!Context.Settings.CanUseWriteback)
                    return false;

                return DatabaseCapabilities.Enabled(Context.DataEngine, LookupConnection?.Connection as Connection,
                                                    DatabaseCapabilities.Capabilities.Writeback);
            }
        }

		public ConnectionViewModelBase LookupConnection => SelectedConnection;

        /// <summary>
        /// The old slice is cleared and a new empty one is built, so members chosen for one
        /// connection are not carried over to another.
        /// </summary>
        protected override void ConnectionSelected(ConnectionViewModelBase conn)
        {
            if (InsertLookupSlice != null)
                InsertLookupSlice.Clear();

            UpdateHierarchiesForConnection(null);

            OnPropertyChanged( nameof(WritebackSupported) );
        }

        public bool InsertWriteable { get; set; }

		private CubeSliceViewModel _insertLookupSlice;
        public CubeSliceViewModel InsertLookupSlice
        {
            get { return _insertLookupSlice; }
            set
            {
                if (_insertLookupSlice != value)
                {
                    _insertLookupSlice = value;
                    OnPropertyChanged(nameof(InsertLookupSlice));
                }
            }
        }
    }
}
