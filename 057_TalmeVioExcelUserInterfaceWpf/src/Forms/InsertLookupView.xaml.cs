/*
 * Dialog for inserting a lookup formula at a destination range. The constructor installs an
 * InsertLookupViewModel, and Init then passes in the connections, destination, connection id,
 * writeable flag and slice. The getters read the user's choices back. The destination is reached
 * through the InsertFormulaViewModel type. The slice is wrapped in a CubeSlice on the way in and
 * converted back to string-keyed variables by XL3LookupSerialiser.KeysToString on the way out.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for InsertLookupView.xaml
    /// </summary>
    public partial class InsertLookupView : IInsertLookup
    {
        public InsertLookupView(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new InsertLookupViewModel(ctx)); 
        }

        /// <summary>
        /// Used for testing purposes only
        /// </summary>
        public InsertLookupViewModel ViewModel
        {
            get
            {
                return this.DataContext as InsertLookupViewModel;
            }
        }

        #region IInsertFormula Members
        public TalmeVio.Model.Range DestinationAddress
        {
            // Casts ViewModel to InsertFormulaViewModel to reach FormulaDestination; the setter
            // goes through SetRange instead of assigning Range.
            get { return ((TalmeVio.ViewModel.ViewModels.Options.InsertFormulaViewModel)ViewModel).FormulaDestination.Range; }
            set { ((TalmeVio.ViewModel.ViewModels.Options.InsertFormulaViewModel)ViewModel).FormulaDestination.SetRange(value); }
        }

        public Dictionary<string, IVariable<string>> Slice
        {
            get
            {
                // Builds a new dictionary from the view model's slice on every read rather than
                // returning the dictionary given to Init.
                return TalmeVio.View.Formulae.XL3LookupSerialiser.KeysToString(ViewModel.Slice);
            }
        }

        public bool InsertWriteable
        {
            get
            {
                return ViewModel.InsertWriteable;
            }
        }

        public int ConnectionId
        {
            get { return ViewModel.LookupConnection.ConnectionID.Value; }
        }

        /// <summary>
        /// Initialise this insert lookup with the destination cell and a list of connections to use
        /// </summary>
        public void Init(TalmeVio.Data.ConnectionCollection connections, TalmeVio.Model.Range destinationAddress, int connectionId, bool writeable, Dictionary<string, IVariable<string>> slice)
        {
            // A null slice stays null instead of becoming an empty CubeSlice; any other slice is
            // wrapped in a new CubeSlice.
            ViewModel.Init(connections, destinationAddress, connectionId, writeable, slice == null ? null : new TalmeVio.Model.CubeSlice(slice));
        }

        #endregion
    }
}
