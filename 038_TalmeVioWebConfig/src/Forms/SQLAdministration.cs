/*
 * An MDI window that opens one child editor per repository table. The members, folders,
 * permissions and settings menus open editors, and the Save and Undo items act on the active
 * editor. When no controller is passed in, OnLoad asks for the server details and builds one,
 * which this window then owns and disposes. Closing the window asks, editor by editor, about
 * unsaved changes.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Repository.Admin;
using TalmeVio.Web.Config.Forms.SQLAdmin;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// The repository administration window: each editor (a role or group, the folders, folder
    /// permissions, system settings) opens as a child window, and unsaved edits are offered for
    /// saving before the window closes.
    /// </summary>
    public class SQLAdministration : BaseForm
    {
        /// <summary>
        /// Not readonly because OnLoad sets it when the server constructor is used.
        /// </summary>
        private SQLAdminController _admin;
        /// <summary>
        /// True only for the server constructor, so Dispose disposes a controller built here but
        /// never one passed in by a caller.
        /// </summary>
        private readonly bool _ownsAdmin;
        private readonly string _server;
        private readonly string _database;
        private readonly bool _trustServerCertificate;

        private MenuStrip _menu;
        private ToolStripMenuItem _membersMenu;
        private ToolStripMenuItem _foldersMenu;
        private ToolStripMenuItem _folderPermissionsMenu;
        private ToolStripMenuItem _systemSettingsMenu;
        private ToolStripMenuItem _saveMenu;
        private ToolStripMenuItem _cancelMenu;

        /// <summary>
        /// Asks for the server and database first (silently when both are given and valid).
        /// </summary>
        public SQLAdministration(string server, string database, bool trustServerCertificate)
        {
            InitializeComponent();
            _server = server;
            _database = database;
            _trustServerCertificate = trustServerCertificate;
            _ownsAdmin = true;
        }

        public SQLAdministration(SQLAdminController admin)
        {
            InitializeComponent();
            _admin = admin;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A cancelled details dialog closes the window before FillMembersMenu, which needs a
            // controller.
            if (_admin == null)
            {
                using (var details = new SQLServerDetails(_server, _database, _trustServerCertificate))
                {
                    if (details.ShowDialog(this) != DialogResult.OK)
                    {
                        Close();
                        return;
                    }
                    _admin = details.GetSqlAdminController();
                }
            }
            FillMembersMenu();
        }

        /// <summary>
        /// Role-based repositories are administered by role, the others by group.
        /// </summary>
        private void FillMembersMenu()
        {
            // Cleared so that a second fill does not duplicate the items.
            _membersMenu.DropDownItems.Clear();
            bool roles = _admin.IsRoleBased;
            _membersMenu.Text = roles ? "&Roles" : "&Groups";
            // The two sources return different columns: roles give nRoleID and cDescription,
            // groups give nGroupID and cDisplayname, which the loop picks by the same flag.
            DataTable table = roles
                ? _admin.RunSQL("select nRoleID, cDescription from Role.Xl3Roles order by cDescription")
                : _admin.RunSQL("adm_GetGroups");
            // Id -1 asks the editor for a new role or group.
            _membersMenu.DropDownItems.Add(roles ? "New role" : "New group", null, (s, e) => OpenMember(roles, -1));
            foreach (DataRow row in table.Rows)
            {
                // id is declared inside the loop, so each menu item's handler opens its own
                // member.
                int id = Convert.ToInt32(row[roles ? "nRoleID" : "nGroupID"]);
                _membersMenu.DropDownItems.Add(Convert.ToString(row[roles ? "cDescription" : "cDisplayname"]), null, (s, e) => OpenMember(roles, id));
            }
        }

        private void OpenMember(bool role, int id)
        {
            // The key, for example "Role7" or "Group3", must equal the editor's GetTableName() for
            // Open to find it again.
            Open((role ? "Role" : "Group") + id, () => role ? (Form)new EditRole(_admin, id) : new EditGroup(_admin, id));
        }

        /// <summary>
        /// Brings forward the editor already open for this table, or opens a new one.
        /// </summary>
        private void Open(string tableName, Func<Form> create)
        {
            // Every MDI child is cast to IEditSqlTable, so only editors implementing it may be
            // opened here.
            Form open = MdiChildren.FirstOrDefault(c => ((IEditSqlTable)c).GetTableName() == tableName);
            if (open != null)
            {
                open.Activate();
                return;
            }
            Form editor = create();
            editor.MdiParent = this;
            ((IEditSqlTable)editor).DataEdited += (s, e) => UpdateSaveMenu();
            editor.FormClosed += (s, e) => UpdateSaveMenu();
            editor.Show();
        }

        private IEditSqlTable ActiveEditor
        {
            get { return ActiveMdiChild as IEditSqlTable; }
        }

        private void UpdateSaveMenu()
        {
            _saveMenu.Enabled = _cancelMenu.Enabled = ActiveEditor != null && ActiveEditor.HasChanges();
        }

        protected override void OnMdiChildActivate(EventArgs e)
        {
            base.OnMdiChildActivate(e);
            UpdateSaveMenu();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Lets the active editor react when the window regains focus.
            ActiveEditor?.AppActivated();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Each editor with changes is asked in turn. Cancel stops closing at that editor, but
            // the saves or undos already chosen for earlier editors stay done.
            foreach (IEditSqlTable editor in MdiChildren.OfType<IEditSqlTable>().Where(t => t.HasChanges()))
            {
                switch (MessageBox.Show(this, "Save changes to " + editor.GetTableName() + "?", Text, MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        editor.SaveChanges();
                        break;
                    case DialogResult.No:
                        editor.CancelChanges();
                        break;
                    default:
                        e.Cancel = true;
                        return;
                }
            }
            // The base handler runs only when no answer was Cancel.
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only a controller this window created is disposed; it is nulled so a second Dispose
            // call skips it.
            if (disposing && _ownsAdmin && _admin != null)
            {
                _admin.Dispose();
                _admin = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The menu handlers read _admin when clicked, so they use the controller set later in
        /// OnLoad.
        /// </summary>
        private void InitializeComponent()
        {
            _menu = new MenuStrip();
            _membersMenu = new ToolStripMenuItem("&Roles");
            _foldersMenu = new ToolStripMenuItem("&Folders", null, (s, e) => Open("FolderOverview", () => new FolderOverview(_admin)));
            _folderPermissionsMenu = new ToolStripMenuItem("Folder &permissions", null, (s, e) => Open("Folder Permissions", () => new FolderPermssions(_admin)));
            _systemSettingsMenu = new ToolStripMenuItem("&System settings", null, (s, e) => Open("SystemSettings", () => new SystemSettings(_admin)));
            _saveMenu = new ToolStripMenuItem("Sa&ve", null, (s, e) => { ActiveEditor?.SaveChanges(); UpdateSaveMenu(); });
            _cancelMenu = new ToolStripMenuItem("&Undo changes", null, (s, e) => { ActiveEditor?.CancelChanges(); UpdateSaveMenu(); });
            _saveMenu.Enabled = _cancelMenu.Enabled = false;
            SuspendLayout();
            _menu.Items.AddRange(new ToolStripItem[] { _membersMenu, _foldersMenu, _folderPermissionsMenu, _systemSettingsMenu, _saveMenu, _cancelMenu });
            MainMenuStrip = _menu;
            IsMdiContainer = true;
            ClientSize = new System.Drawing.Size(900, 650);
            Controls.Add(_menu);
            Text = "Repository administration";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
