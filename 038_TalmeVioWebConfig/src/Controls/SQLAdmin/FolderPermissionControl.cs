/*
 * Edits the permission rows of one folder in three grids (users, groups, roles). Each grid is
 * bound to a DataTable filled from XL3FolderPermission and filtered by member type U, G or R.
 * InitControl must run first to supply the controller; PopulateFolderPermissions then loads the
 * tables and the combo lookups for a folder. Row edits and removals raise DataEdited, and
 * HasChanges counts pending rows. SaveChanges writes all three tables back, reloads them and runs
 * a stored procedure, while CancelChanges drops pending edits.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Repository.Admin;

namespace TalmeVio.Web.Config.Controls.SQLAdmin
{
    public partial class FolderPermissionControl : UserControl
    {
        public FolderPermissionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before PopulateFolderPermissions, which uses _admin for every query.
        /// gridRoles is docked Fill over the whole control, so BringToFront makes it cover the
        /// split container holding the user and group grids.
        /// </summary>
        public void InitControl(SQLAdminController admin)
        {
            _admin = admin;

            if (_admin.IsRoleBased)
            {
                gridRoles.Visible = true;
                gridRoles.BringToFront();
            }
            else
                gridRoles.Visible = false;
        }
        /// <summary>
        /// Seeds a new row with the current folder and member type "U", the same filter the user
        /// adapter loads with, so a saved row reappears in this grid after the reload. "R" is the
        /// initial access-right code.
        /// </summary>
        private void gridUsers_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            e.Row.Cells["colUserFolderID"].Value = _folderID;
            e.Row.Cells["colUserMemberType"].Value = "U";
            e.Row.Cells["colUserAccessRight"].Value = "R";
        }

        /// <summary>
        /// Raised whenever a row is validated or removed in any grid; listeners can call HasChanges
        /// to see whether anything is actually pending.
        /// </summary>
        public event EventHandler? DataEdited;

        private void OnDataEdited()
        {
            if (DataEdited != null)
                DataEdited(this, new EventArgs());
        }
        /// <summary>
        /// RowValidated fires when focus leaves a row even if nothing changed, so DataEdited can
        /// fire without real edits.
        /// </summary>
        private void gridUsers_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            OnDataEdited();
        }
        private void gridUsers_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            OnDataEdited();
        }
        private void gridGroups_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            e.Row.Cells["colGroupFolderID"].Value = _folderID;
            e.Row.Cells["colGroupMemberType"].Value = "G";
            e.Row.Cells["colGroupAccessLevel"].Value = "R";
        }
        private void gridGroups_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            OnDataEdited();
        }

        private void gridGroups_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            OnDataEdited();
        }

        /// <summary>
        /// Swallows binding errors, such as a cell value missing from its combo list, instead of
        /// letting the grid throw.
        /// </summary>
        private void gridUsers_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        private void gridGroups_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// Each Update sends that table's pending inserts, updates and deletes through the commands
        /// built in PopulateFolderPermissions. If one Update throws, the later ones, the reload and
        /// the procedure call do not run. The reload replaces every table and adapter, which clears
        /// the change state.
        /// </summary>
        public void SaveChanges()
        {
            _useradapter.Update(_usertable);
            _groupadapter.Update(_grouptable);
            _roleadapter.Update(_roletable);
            this.PopulateFolderPermissions(_folderID);
            _admin.ExecuteProcedure("ap_CALROTIA_RebuildFolderStructure", new object[,] { { "nWhoAmI", -1 } });
        }

        /// <summary>
        /// GetChanges returns null when a table has nothing pending, so only non-null results are
        /// counted. Example: one added user row and two deleted group rows give 3, so the result is
        /// true. Before any populate, all tables are null and the result is false.
        /// </summary>
        internal bool HasChanges()
        {
            int changeCount = 0;
            if (_usertable != null)
            {
                var changes = _usertable.GetChanges();
                if (changes != null)
                    changeCount += changes.Rows.Count;
            }
            if (_grouptable != null)
            {
                var changes = _grouptable.GetChanges();
                if (changes != null)
                    changeCount += changes.Rows.Count;
            }
            if (_roletable != null)
            {
                var changes = _roletable.GetChanges();
                if (changes != null)
                    changeCount += changes.Rows.Count;
            }
            return changeCount != 0;
        }

        /// <summary>
        /// Every call creates fresh adapters and tables, discarding any unsaved edits for the
        /// previous folder.
        /// </summary>
        internal void PopulateFolderPermissions(int nFolderID)
        {
            _folderID = nFolderID;

            _useradapter = new SqlDataAdapter("select * from XL3FolderPermission where cMemberType='U' and nFolderID=" + nFolderID.ToString(), _admin.Connection);
            // AddWithKey loads the primary key into the table schema, which SqlCommandBuilder
            // needs to generate update and delete commands.
            _useradapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            // The builder attaches itself to the adapter, so the instance is not kept.
            new SqlCommandBuilder(_useradapter);

            _usertable = new DataTable();
            _useradapter.Fill(_usertable);
            gridUsers.DataSource = _usertable;

            DataGridViewComboBoxColumn usercol = gridUsers.Columns["colUser"] as DataGridViewComboBoxColumn;
            // Display names that occur more than once get their rank by nUserID as a suffix, so
            // users "Ann" with IDs 4 and 9 show as "Ann (1)" and "Ann (2)". Unique names stay
            // unchanged. The combo stores nUserID into the row's nMemberID.
            usercol.DataSource = _admin.RunSQL("select A.*, \r\n\t                                                " +
                "A.cDisplayName + case when (select count(*) from XL3Users B where b.cDisplayName = A.cDisplayName)>1 then ' (' + convert(varchar,ROW_NUMBER() over(partition by cDisplayName order by nUserID)) + ')' else '' end as cForDropDown \r\n\t                                                " +
                "from XL3Users A \r\n" +
                                                "order by A.cDisplayName");
            usercol.DataPropertyName = "nMemberID";
            usercol.ValueMember = "nUserID";
            usercol.DisplayMember = "cForDropDown";

            // The combo shows cDescription and stores the cAccessRight code in the row.
            DataGridViewComboBoxColumn useraccess = gridUsers.Columns["colUserAccessRight"] as DataGridViewComboBoxColumn;
            useraccess.DataSource = _admin.RunSQL("select * from Xl3AccessRights");
            useraccess.DataPropertyName = "cAccessRight";
            useraccess.ValueMember = "cAccessRight";
            useraccess.DisplayMember = "cDescription";

            _groupadapter = new SqlDataAdapter("select * from XL3FolderPermission where cMemberType='G' and nFolderID=" + nFolderID.ToString(), _admin.Connection);
            _groupadapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            new SqlCommandBuilder(_groupadapter);

            _grouptable = new DataTable();
            _groupadapter.Fill(_grouptable);
            gridGroups.DataSource = _grouptable;

            DataGridViewComboBoxColumn groupcol = gridGroups.Columns["colGroup"] as DataGridViewComboBoxColumn;
            groupcol.DataSource = _admin.RunSQL("select A.*, \r\n                                                    A.cDisplayName + case when(select count(*) from XL3Groups B where b.cDisplayName = A.cDisplayName) > 1 then ' (' + convert(varchar, ROW_NUMBER() over(partition by cDisplayName order by nGroupID)) + ')' else '' end as cForDropDown\r\n                                                from XL3Groups A\r\n" +
                                                "order by A.cDisplayName");
            groupcol.DataPropertyName = "nMemberID";
            groupcol.ValueMember = "nGroupID";
            groupcol.DisplayMember = "cForDropDown";

            DataGridViewComboBoxColumn groupaccess = gridGroups.Columns["colGroupAccessLevel"] as DataGridViewComboBoxColumn;
            groupaccess.DataSource = _admin.RunSQL("select * from Xl3AccessRights");
            groupaccess.DataPropertyName = "cAccessRight";
            groupaccess.ValueMember = "cAccessRight";
            groupaccess.DisplayMember = "cDescription";

            // Roles are loaded even when the controller is not role based; the grid simply stays
            // hidden.
            _roleadapter = new SqlDataAdapter("select * from XL3FolderPermission where cMemberType='R' and nFolderID=" + nFolderID.ToString(), _admin.Connection);
            _roleadapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            new SqlCommandBuilder(_roleadapter);

            _roletable = new DataTable();
            _roleadapter.Fill(_roletable);
            gridRoles.DataSource = _roletable;

            DataGridViewComboBoxColumn rolecol = gridRoles.Columns["colRole"] as DataGridViewComboBoxColumn;
            rolecol.DataSource = _admin.RunSQL("select A.*, \r\n\t                                                A.cDescription + case when (select count(*) from [Role].[Xl3Roles] B where b.cDescription = A.cDescription)>1 then ' (' + convert(varchar,ROW_NUMBER() over(partition by cDescription order by nRoleID)) + ')' else '' end as cForDropDown \r\n\t                                            from [Role].[Xl3Roles] A \r\n                                                order by cDescription");
            rolecol.DataPropertyName = "nMemberID";
            rolecol.ValueMember = "nRoleID";
            rolecol.DisplayMember = "cForDropDown";

            DataGridViewComboBoxColumn roleaccess = gridRoles.Columns["colRoleAccessLevel"] as DataGridViewComboBoxColumn;
            roleaccess.DataSource = _admin.RunSQL("select * from Xl3AccessRights");
            roleaccess.DataPropertyName = "cAccessRight";
            roleaccess.ValueMember = "cAccessRight";
            roleaccess.DisplayMember = "cDescription";
        }

        DataTable? _usertable;
        SqlDataAdapter? _useradapter;
        private int _folderID;
        DataTable? _grouptable;
        SqlDataAdapter? _groupadapter;
        DataTable? _roletable;
        SqlDataAdapter? _roleadapter;
        private SQLAdminController? _admin;

        /// <summary>
        /// The user and group tables must exist, meaning PopulateFolderPermissions has run. The
        /// role table is skipped when null.
        /// </summary>
        internal void CancelChanges()
        {
            _usertable!.RejectChanges();
            _grouptable!.RejectChanges();
            _roletable?.RejectChanges();
        }

        private void gridRoles_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// Same seeding as the other grids, using member type "R" to match the role adapter's
        /// filter.
        /// </summary>
        private void gridRoles_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            e.Row.Cells["colRoleFolderID"].Value = _folderID;
            e.Row.Cells["colRoleMemberType"].Value = "R";
            e.Row.Cells["colRoleAccessRight"].Value = "R";
        }

        private void gridRoles_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            OnDataEdited();
        }

        private void gridRoles_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            OnDataEdited();
        }
    }
}
