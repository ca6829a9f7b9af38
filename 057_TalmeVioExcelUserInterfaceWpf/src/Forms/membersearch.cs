/*
 * Runs a member search dialog backed by a MemberSearchViewModel created with a new DictionaryItem.
 * Callers set the search scope with SetContext, may seed and run a first search with
 * SetInitialSearch, show the dialog through IForm, and then read SelectedMembers. Each of these
 * steps goes through the view model held in the window's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.Model;


namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for MemberSearch.xaml
    /// </summary>
    public partial class MemberSearch : Window, IMemberSearch
    {
        public MemberSearch()
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new MemberSearchViewModel(new DictionaryItem()));
        }

        public bool SingleMembersOnly
        {
            // The window keeps no copy of this flag; it is read from and written to the view
            // model.
            get => ViewModel.SingleMembersOnly;
            set => ViewModel.SingleMembersOnly = value;
        }

        /// <summary>
        /// ToList builds a new list on each call, so changes the caller makes to it do not reach
        /// the view model's selection.
        /// </summary>
        public List<string> SelectedMembers => ViewModel.SelectedMembers.ToList();


        private MemberSearchViewModel ViewModel
        {
            // Explicit cast: it throws if DataContext holds anything other than a
            // MemberSearchViewModel, and it gives null if DataContext is null.
            get { return (MemberSearchViewModel)DataContext; }
        }


        /// <summary>
        /// Both limits are optional, and the view model receives null for any limit that is left
        /// out.
        /// </summary>
        public void SetContext(Connection connection, Dimension hierarchy, List<string> limitSearchBelowMembers = null, DimensionSlicer limitSearchSlicer = null)
        {
            ViewModel.SetContext(connection, hierarchy, limitSearchBelowMembers, limitSearchSlicer);
        }

        public void SetInitialSearch(string searchText)
        {
            // Null or empty text leaves the criteria unchanged and runs no search.
            if (string.IsNullOrEmpty(searchText))
                return;

            ViewModel.SearchCriteria.SearchText = searchText;
            // The Search command runs with a null parameter immediately after the text is set, so
            // its results match the text just supplied.
            ViewModel.Search.Execute(null);
        }

        #region IForm Members

        event EventHandler IForm.Closed
        {
            add { Closed += value; }
            remove { Closed -= value; }
        }

        void IForm.Close()
        {
            Close();
        }

        void IForm.Hide()
        {
            Hide();
        }

        void IForm.Show()
        {
            Show();
        }

        bool? IForm.ShowDialog()
        {
            return ShowDialog();
        }

        #endregion
    }
}
