using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The advanced member search as the WinForms screens call it: shows the IMemberSearch
    /// dialog for one hierarchy and gives back the unique names chosen.
    /// </summary>
    public class MemberSearch : IDisposable
    {
        private Connection _connection;
        private Dimension _dimension;
        private string _searchText;

        /// <summary>
        /// Restricts the choice to single members.
        /// </summary>
        public bool SingleSelect { get; set; }

        /// <summary>
        /// Unique names chosen; empty until the dialog is closed with OK.
        /// </summary>
        public List<string> SelectedMembers { get; private set; } = new List<string>();

        public void InitMemberSearch(TalmeVio.Model.WorkbookSet workbookSet, Dimension dimension, Connection connection, string searchText = null)
        {
            _dimension = dimension;
            _connection = connection;
            _searchText = searchText;
        }

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            bool? result = FormExtensions.ShowDialog<IMemberSearch>(f =>
            {
                f.SingleMembersOnly = SingleSelect;
                f.SetContext(_connection, _dimension);
                f.SetInitialSearch(_searchText);
            }, f => SelectedMembers = f.SelectedMembers, owner?.Handle);
            return result == true ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Dispose()
        {
        }
    }
}
