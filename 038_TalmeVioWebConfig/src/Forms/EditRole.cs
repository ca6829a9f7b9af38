/*
 * Edits one role row in Role.XL3Roles and that role's members in Role.XL3RoleMembers. The
 * constructor loads the row into a DataTable through a SqlDataAdapter and SqlCommandBuilder, so
 * SaveChanges can write it back with Update. The text boxes and combo boxes are data-bound to that
 * row, but the checkboxes are copied in by UpdateManualFields and written back as "Y"/"N" by
 * SaveChanges. Adding, editing and deleting members runs SQL at once, outside SaveChanges, and
 * then reloads the list. Row edits and checkbox clicks go through OnDataEdited, which raises
 * DataEdited so the host can call HasChanges, SaveChanges or CancelChanges.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

using TalmeVio.Repository.Admin;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Web.Config.Forms.SQLAdmin;

namespace TalmeVio.Web.Config.Forms
{
    public partial class EditRole: BaseForm, IEditSqlTable
    {
        public event EventHandler DataEdited;
        /// <summary>
        /// Set by row and column changes and cleared after a save or cancel; HasChanges reports it
        /// to the host.
        /// </summary>
        private bool _hasChanges;

        private DataTable _roleTable;
        private SqlDataAdapter _adapter;
        /// <summary>
        /// Built from the id the caller passes, before -1 is replaced, so 7 gives "Role7" and -1
        /// gives "Role-1".
        /// </summary>
        private string _tableName;
        private SQLAdminController _admin;
        private int _roleID;
        /// <summary>
        /// Keeps later member reloads from overwriting checkbox values the user has not saved yet.
        /// </summary>
        private bool _checksLoaded;

        public EditRole(SQLAdminController admin, int nRoleID)
        {
            ClientSize = new System.Drawing.Size(594, 530);
            InitializeComponent();
            InitForm();
            roleMembersControl1.SelectionChanged += RoleMembersControl1_SelectionChanged;
            roleMembersControl1.DoubleClick += RoleMembersControl1_DoubleClick;

            _tableName = "Role" + nRoleID.ToString();
            _admin = admin;
            if (nRoleID == -1)
            {
                // SCOPE_IDENTITY() returns a numeric value that SqlClient reads as decimal, so it
                // is unboxed to decimal before converting to int. The first cell of the returned
                // table is taken as the new role's id.
                nRoleID = (int)(decimal)_admin.RunSQL("insert into Role.Xl3Roles(cDescription) Select 'New Role' select SCOPE_IDENTITY() as nId").Rows[0][0];
            }
            _roleID = nRoleID;
            _admin = admin;
            _adapter = new SqlDataAdapter("select * from Role.XL3Roles where nRoleID = " + nRoleID.ToString(), admin.Connection);
            // The builder attaches itself to the adapter and supplies the update commands that
            // _adapter.Update uses in SaveChanges. The variable is not read again.
            var cb = new SqlCommandBuilder(_adapter);
            _roleTable = new DataTable();
            _adapter.Fill(_roleTable);

            if (nRoleID == -1)
            {
                _roleTable.Rows.Add(_roleTable.NewRow());
            }
            // The handlers are attached after Fill, so loading the row does not count as an edit.
            _roleTable.RowChanged += _roleTable_RowChanged;
            _roleTable.ColumnChanged += _roleTable_ColumnChanged;
            SetupControls();
            AppActivated();
        }

        /// <summary>
        /// Hiding ends a modal ShowDialog with OK without disposing the form.
        /// </summary>
        private void Save_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Hide();
        }

        private void RoleMembersControl1_SelectionChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so Edit and Delete stay disabled until
            // a member is picked.
            butDelete.Enabled = butEdit.Enabled = roleMembersControl1.SelectedIndex >= 0;
        }

        private void _roleTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        private void _roleTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        private void SetupControls()
        {
            // OnPropertyChanged pushes each keystroke into the row, which fires ColumnChanged and
            // marks the form as edited.
            txtRoleID.DataBindings.Add("Text", _roleTable, "nRoleID", true, DataSourceUpdateMode.OnPropertyChanged);
            txtDisplayName.DataBindings.Add("Text", _roleTable, "cDescription", true, DataSourceUpdateMode.OnPropertyChanged);
            ddlbCommentLevel.DataSource = _admin.RunSQL("adm_GetCommentLevels");
            ddlbCommentLevel.DisplayMember = "cDescription";
            ddlbCommentLevel.ValueMember = "cLevel";
            // Formatting is off, so the raw cLevel value chosen through ValueMember is stored in
            // cCommentLevel.
            ddlbCommentLevel.DataBindings.Add("SelectedValue", _roleTable, "cCommentLevel", false, DataSourceUpdateMode.OnPropertyChanged);
            
            // The list of startup reports is fetched for this role's id, so it can differ from
            // role to role.
            ddlbStartupReport.DataSource = _admin.RunSQL("adm_GetValidRoleStartupReports " + _roleID.ToString());
            ddlbStartupReport.DisplayMember = "cDescription";
            ddlbStartupReport.ValueMember = "cReportID";
            ddlbStartupReport.DataBindings.Add("SelectedValue", _roleTable, "cStartupReport", false, DataSourceUpdateMode.OnPropertyChanged);
            UpdateManualFields();
        }

        private void UpdateManualFields()
        {
            // Members are reloaded on every call. The checkboxes are set only on the first call,
            // or after CancelChanges clears _checksLoaded.
            if (_roleTable.Rows.Count > 0)
            {
                var row = _roleTable.Rows[0];
                var members = new List<Tuple<string, string>>();
                foreach (DataRow mrow in _admin.RunSQL("select * from Role.XL3RoleMembers where nRoleID = " + _roleID.ToString()).Rows)
                {
                    // A NULL column comes back as DBNull, whose ToString gives an empty string;
                    // the ?. only guards a real null.
                    members.Add(new Tuple<string, string>(mrow["cSid"]?.ToString(), mrow["cPath"]?.ToString()));
                }
                roleMembersControl1.SetupMembers(members);
                if (!_checksLoaded)
                {
                    // Setting Checked fires the CheckedChanged handlers, which can raise
                    // DataEdited while the form is loading.
                    chkCanSchedule.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowScheduling"]);
                    chkCanAdminSchedule.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowSchedulingAdmin"]);
                    chkImportExport.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowImportExport"]);
                    chkCanSubscribe.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowSubscriptions"]);
                    chkCanTag.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowTagging"]);
                    chkWebAdmin.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowWebAdmin"]);
                    chkAllowEditTemplates.Checked = SQLAdmin.EditSQLTable.IsTrue(row["cAllowEditTemplates"]);
                    _checksLoaded = true;
                }
            }
        }

        public bool HasChanges()
        {
            return _hasChanges;
        }

        public void SaveChanges()
        {
            // The checkboxes are not bound, so their state is copied into the row here before the
            // row is saved.
            DataRow row = _roleTable.Rows[0];
            row["cAllowScheduling"] = chkCanSchedule.Checked ? "Y" : "N";
            row["cAllowSchedulingAdmin"] = chkCanAdminSchedule.Checked ? "Y" : "N";
            row["cAllowImportExport"] = chkImportExport.Checked ? "Y" : "N";
            row["cAllowSubscriptions"] = chkCanSubscribe.Checked ? "Y" : "N";
            row["cAllowTagging"] = chkCanTag.Checked ? "Y" : "N";
            row["cAllowWebAdmin"] = chkWebAdmin.Checked ? "Y" : "N";
            row["cAllowEditTemplates"] = chkAllowEditTemplates.Checked ? "Y" : "N";
            // EndEdit commits any edit still pending from the bindings, so Update sees the row as
            // modified.
            row.EndEdit();
            _adapter.Update(_roleTable);
            _hasChanges = false;
            if (_roleID == -1)
            {
                // Hide just makes us disappear as far as ShowDialog is concerned, so we need to close here otherwise we will
                // remain open but invisible.
                Close();
            }
        }

        public void CancelChanges()
        {
            // The pending edit is ended first, so RejectChanges can roll the row back to its
            // loaded values.
            _roleTable.Rows[0].EndEdit();
            _roleTable.RejectChanges();
            _checksLoaded = false;
            UpdateManualFields();
            // This runs after UpdateManualFields because resetting the checkboxes fires
            // OnDataEdited, which sets the flag again.
            _hasChanges = false;
        }

        public string GetTableName()
        {
            return _tableName;
        }



        private void OnDataEdited()
        {
            // The flag is set here only when someone is subscribed; the row handlers set it either
            // way.
            if (DataEdited != null)
            {
                _hasChanges = true;
                DataEdited(this, new EventArgs());
            }
        }

        private void chkPersonalFolders_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanSchedule_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanAdminSchedule_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        public void AppActivated()
        {
        }

        private void butAdd_Click(object sender, EventArgs e)
        {
            var picker = new Tulpep.ActiveDirectoryObjectPicker.DirectoryObjectPickerDialog();
            // Users, groups, built-in groups and well-known principals can all be chosen.
            picker.AllowedObjectTypes = Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.Users | Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.Groups | Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.BuiltInGroups | Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.WellKnownPrincipals;

            try
            {
                // This throws ActiveDirectoryObjectNotFoundException when the computer is not
                // joined to a domain, and the picker then falls back to local accounts only.
                System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                picker.AllowedLocations = Tulpep.ActiveDirectoryObjectPicker.Locations.All;
            }
            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
            {
                picker.AllowedLocations=Tulpep.ActiveDirectoryObjectPicker.Locations.LocalComputer;
            };
            picker.MultiSelect = true;
            picker.ShowAdvancedView = true;
            // Because only objectSid is requested, FetchedAttributes[0] below holds each
            // selection's SID as bytes.
            picker.AttributesToFetch.Add("objectSid");

            var res = picker.ShowDialog();
            if (res == DialogResult.OK)
            {
                foreach (var selection in picker.SelectedObjects)
                {
                    // SecurityIdentifier turns the byte form into the "S-1-..." string stored in
                    // cSid.
                    var usersid = new SecurityIdentifier((byte[])selection.FetchedAttributes[0], 0);
                    // The "where not exists" guard means a member already in the role is skipped,
                    // so picking the same account twice gives one row. Single quotes in the path
                    // are doubled.
                    string updsql = "insert into Role.Xl3RoleMembers(nRoleID,cSid, cpath) select " + _roleID.ToString() + ",'" + usersid + "','" + selection.Path.Replace("'","''")  + "' where not exists (select 1 from Role.Xl3RoleMembers where nRoleID = " + _roleID.ToString() + " and cSid='" + usersid + "')";
                    _admin.RunSQL(updsql);
                }
                UpdateManualFields();
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            // Nothing is deleted when no SID is selected. The delete is written at once and does
            // not wait for SaveChanges.
            var selsid = roleMembersControl1.SelectedSid;
            if (!string.IsNullOrEmpty(selsid))
            {
                var updsql = "delete from Role.Xl3RoleMembers where nRoleID = " + _roleID.ToString() + " and cSid='" + selsid.Replace("'", "''") + "'";
                _admin.RunSQL(updsql);
                UpdateManualFields();
            }
        }


        private void chkImportExport_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkDashboards_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanSubscribe_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanTag_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void butAddAzureAD_Click(object sender, EventArgs e)
        {
            using (var frm = new AddAzureADGroup())
            { 
                var res = frm.ShowDialog();
                if (res == DialogResult.OK)
                {
                    //Add member
                    string updsql = "insert into Role.Xl3RoleMembers(nRoleID,cSid, cpath) select " + _roleID.ToString() + ",'" + frm.ObjectID?.Replace("'", "''") + "','" + frm.Description.Replace("'", "''") + "' where not exists (select 1 from Role.Xl3RoleMembers where nRoleID = " + _roleID.ToString() + " and cSid='" + frm.ObjectID?.Replace("'", "''") + "')";
                    _admin.RunSQL(updsql);
                }
                // The list is reloaded whether the dialog was confirmed or cancelled.
                UpdateManualFields();
            }
        }

        private void butEdit_Click(object sender, EventArgs e)
        {
            EditRoleMember();
        }

        private void RoleMembersControl1_DoubleClick(object sender, EventArgs e)
        {
            EditRoleMember();
        }

        /// <summary>
        /// Both the Edit button and a double-click on the list lead here. Nothing happens when no
        /// member is selected.
        /// </summary>
        private void EditRoleMember()
        {
            var sel = roleMembersControl1.SelectedRoleMember;
            if (sel == null)
            {
                return;
            }

            using (var frm = new AddAzureADGroup())
            {
                frm.IsEditing = true;
                // The member's Name is passed as the object id and its Caption as the description.
                frm.ObjectID = sel.Name;
                frm.Description = sel.Caption;
                var res = frm.ShowDialog();
                if (res == DialogResult.OK)
                {
                    //Update member
                    string updsql = @"update Role.Xl3RoleMembers
                                    set cpath = '" + frm.Description.Replace("'", "''") + @"' 
                                    where nRoleID = " + _roleID.ToString() + @"
                                    and cSid = '" + frm.ObjectID.Replace("'","''") + "'";
                    // Like the other member changes, this update runs at once and does not wait
                    // for SaveChanges.
                    _admin.RunSQL(updsql);
                }
                UpdateManualFields();
            }
        }

        private void chkWebAdmin_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkAllowEditTemplates_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }
    }
}
