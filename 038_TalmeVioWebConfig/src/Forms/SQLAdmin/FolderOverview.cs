/*
 * An admin form that shows a folder tree for the root chosen in the drop-down and edits one
 * folder's row at a time. Choosing a root rebuilds the tree through a recursive stored-procedure
 * walk. Selecting a node loads that folder's single row into _folderTable through _adapter, binds
 * it to the editors and lists its inherited permissions. Edits from bindings, check boxes, colour
 * panels and the order box set _dataChanged and raise DataEdited, while the embedded permission
 * control tracks its own edits. SaveChanges and CancelChanges need a folder to have been selected
 * first, because they work on the first row of _folderTable.
 */
namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
  using System;
  using System.ComponentModel;
  using System.Data;
  using System.Data.SqlClient;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using TalmeVio.Repository.Admin;
  using TalmeVio.Excel.UserInterface.Forms;

  /// <summary>
  /// Form for controlling where folders are
  /// </summary>
  public partial class FolderOverview : BaseForm, IEditSqlTable
  {
    /// <summary>Data controller</summary>
    private TalmeVio.Repository.Admin.SQLAdminController _admin;

    /// <summary>Stores the structure of the folders we are working with</summary>
    private DataTable _folderTable;

    /// <summary>Adds data to the folder table</summary>
    private SqlDataAdapter _adapter;

    /// <summary>The currently selected Folder ID</summary>
    private int _folderID;

    /// <summary>Keep track of changes so we can decide to save them</summary>
    private bool _dataChanged;

    /// <summary>
    /// Initializes a new instance of the FolderOverview class
    /// </summary>
    public FolderOverview(TalmeVio.Repository.Admin.SQLAdminController admin)
    {
      this.InitializeComponent();
      this.InitForm();

      _admin = admin;
      this.folderPermission.InitControl(admin);

      // The detail panel stays disabled until tvwFolders_AfterSelect has loaded a folder row,
      // since the editors read and write _folderTable.
      this.splitContainer1.Panel2.Enabled = false;

      // _admin is assigned above because setting DataSource can raise SelectedValueChanged, which
      // builds the tree through _admin; until ValueMember is set, SelectedValue need not be an
      // int, hence the type check in UpdateFolderTree.
      ddlbRootFolder.DataSource = admin.RunSQL("select * from XL3SpecialFolders order by nFolderID desc");
      ddlbRootFolder.DisplayMember = "cType";
      ddlbRootFolder.ValueMember = "nFolderID";
    }

    /// <summary>
    /// The user has changed the selection
    /// </summary>
    /// <param name="sender">Ignored</param>
    /// <param name="e">Ignored</param>
    private void ddlbRootFolder_SelectedValueChanged(object sender, EventArgs e)
    {
      this.UpdateFolderTree();
    }

    /// <summary>
    /// Populate the tree of folders
    /// </summary>
    private void UpdateFolderTree()
    {
      this.tvwFolders.Nodes.Clear();

      // The personal node's key is the root's ID, so selecting it loads the root folder itself;
      // folders that have a user name are later attached under this node.
      TreeNode personal = this.tvwFolders.Nodes.Add(ddlbRootFolder.SelectedValue.ToString(), "Personal Folders");
      
      if (ddlbRootFolder.SelectedValue is int)
      {
        // Folders without a user name go straight into the tree's top level, next to the personal
        // node.
        AddFolderNodes((int)ddlbRootFolder.SelectedValue, this.tvwFolders.Nodes, personal);
      }
    }

    /// <summary>
    /// Show all of the specified folders children
    /// </summary>
    /// <param name="nparenfolderID">Folder to show the children</param>
    /// <param name="dest">Node to add them to</param>
    private void AddFolderNodes(int nparenfolderID, TreeNodeCollection dest, TreeNode Personal)
    {
      // One query per folder: the recursion below descends until the procedure returns no rows, so
      // the number of calls equals the number of folders plus one.
      DataTable table = _admin.RunSQL("exec adm_GetFolderOverview @nParentID = " + nparenfolderID.ToString());
      foreach (DataRow row in table.Rows)
      {
        string DisplayName = row["cName"].ToString();
        string strName = string.Empty;
        // The DataRow indexer gives DBNull rather than null for a null column, and DBNull converts
        // to an empty string, so the IsNullOrEmpty test below covers both missing and blank user
        // names.
        if (row["cUserName"] != null)
        {
          strName = row["cUserName"].ToString();
        }
        TreeNode node = null;
        // For example, a row with cName "Sales" and no user name is added under dest as "Sales"; a
        // row with user name "jdoe" is added under the personal node, labelled with the user name
        // instead of cName.
        if (string.IsNullOrEmpty(strName))
        {
          node = dest.Add(row["nFolderID"].ToString(), DisplayName);
        }
        else
        {
          node = Personal.Nodes.Add(row["nFolderID"].ToString(), strName);
        }
        // Personal is passed down unchanged, so personal folders at any depth attach to the one
        // personal node while their own children nest under them.
        AddFolderNodes((int)row["nFolderID"], node.Nodes, Personal);
      }
    }

    /// <summary> Has the user changed the data? Update save/cancel button</summary>
    public bool HasChanges()
    {
      return this.folderPermission.HasChanges() || _dataChanged;
    }

    /// <summary>
    /// Write back our changes to the database
    /// </summary>
    public void SaveChanges()
    {
      // The permission control saves its own edits first; the folder row is written afterwards.
      this.folderPermission.SaveChanges();

      // Only one row is fetched per folder ID, so Rows[0] is the selected folder.
      DataRow row = _folderTable.Rows[0];

      // Only tables that have cOveridePermissions get the flag and order columns written, matching
      // the test UpdateManualControls uses to enable those controls; flags are stored as "Y" or
      // "N".
      if (_folderTable.Columns.Contains("cOveridePermissions"))
      {
        row["cDeleted"] = this.chkDeleted.Checked ? "Y" : "N";
        row["cIsHidden"] = this.chkHidden.Checked ? "Y" : "N";
        row["cOveridePermissions"] = this.chkOveridePermssions.Checked ? "Y" : "N";
        row["nOrder"] = GetOrderValue();
      }

      // Transparent means no colour and is stored as DBNull; any other colour is stored as its
      // ARGB integer, the reverse of the mapping in UpdateManualControls.
      row["nBackColour"] = (this.panBackcolour.BackColor == System.Drawing.Color.Transparent) ? DBNull.Value : (object)this.panBackcolour.BackColor.ToArgb();
      row["nForeColour"] = (this.panTextColour.BackColor == System.Drawing.Color.Transparent) ? DBNull.Value : (object)this.panTextColour.BackColor.ToArgb();

      // EndEdit commits edits still pending from the bound text boxes, so Update sends them
      // through the commands built by the SqlCommandBuilder in tvwFolders_AfterSelect.
      row.EndEdit();
      _adapter.Update(_folderTable);
      _dataChanged = false;
      // The folder structure is rebuilt before the effective-permissions list is refreshed, so the
      // list reflects the saved changes.
      _admin.RunSQL("exec ap_XL3_RebuildFolderStructure -1");
      UpdateEffectivePermissions();
    }

    /// <summary>
    /// Turns the display-order text into a value for nOrder: "12" gives 12, while "" or "abc" give
    /// DBNull.
    /// </summary>
    private object GetOrderValue()
    {
      int result;
      if (int.TryParse(this.txtDisplayOrder.Text, out result))
      {
        return result;
      }
      return DBNull.Value;
    }

    /// <summary> Throw away our changes and reset</summary>
    public void CancelChanges()
    {
      this.folderPermission.CancelChanges();

      // Ending the edit first means RejectChanges also rolls back edits still in progress from the
      // bindings, returning the row to its loaded values.
      _folderTable.Rows[0].EndEdit();
      _folderTable.RejectChanges();
      // The check boxes, order box and colour panels are not data-bound, so they are reloaded from
      // the restored row by hand.
      UpdateManualControls();

      _dataChanged = false;
    }

    /// <summary> Get the table we are editing (for history etc.)</summary>
    public string GetTableName()
    {
      return "FolderOverview";
    }

    /// <summary> Something has been edited - update the save/cancel buttons</summary>
    public event EventHandler DataEdited;

    /// <summary> Helper to call the DataEdited event </summary>
    private void OnDataEdited()
    {
      if (this.DataEdited != null)
      {
        this.DataEdited(this, new EventArgs());
      }
    }

    /// <summary> App window activated by the user</summary>
    public void AppActivated()
    {
    }

    /// <summary>
    /// The user has selected a node - display it
    /// </summary>
    /// <param name="sender">Ignored</param>
    /// <param name="e">Details of the tree node the user clicked</param>
    private void tvwFolders_AfterSelect(object sender, TreeViewEventArgs e)
    {
      // Pending changes are resolved against the current _folderTable before it is replaced by the
      // new folder's table below.
      if (this.HasChanges())
      {
        if (MessageBox.Show("Save pending changes?", "Save changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
          SaveChanges();
        }
        else
        {
          CancelChanges();
        }
      }

      this.splitContainer1.Panel2.Enabled = true;
      // Node names hold folder IDs as text; both folder nodes and the personal node use numeric
      // names.
      _folderID = int.Parse(e.Node.Name);
      folderPermission.PopulateFolderPermissions(_folderID);

      // Negative IDs are read from XL3SpecialFolders and all others from XL3Folders.
      if (_folderID < 0)
      {
        _adapter = new SqlDataAdapter("select * from XL3SpecialFolders where nFolderID = " + _folderID.ToString(), this._admin.Connection);
      }
      else
      {
        _adapter = new SqlDataAdapter("select * from XL3Folders where nFolderID = " + _folderID.ToString(), this._admin.Connection);
      }
      // The builder supplies the update commands that _adapter.Update uses in SaveChanges.
      SqlCommandBuilder bld = new SqlCommandBuilder(_adapter);
      _folderTable = new DataTable();
      // The change handlers are attached only after Fill, so loading the row does not count as an
      // edit; _dataChanged is then reset for the new folder.
      _adapter.Fill(_folderTable);_folderTable.RowChanged += new DataRowChangeEventHandler(_folderTable_RowChanged);
      _folderTable.ColumnChanged += new DataColumnChangeEventHandler(_folderTable_ColumnChanged);
      _dataChanged = false;

      SetupControls();
      UpdateEffectivePermissions();
    }

    /// <summary>
    /// Builds an empty table with one int column nValue for the nRoles parameter; no rows are
    /// added.
    /// </summary>
    private DataTable GetRoleTable()
    {
      DataTable rolesTable = new DataTable();
      rolesTable.Columns.Add("nValue", typeof(int));
      return rolesTable;
    }

    private void UpdateEffectivePermissions()
    {
      // DisplayMember is cleared before the data source is swapped and set again afterwards, so
      // the list shows cDescription from the new result.
      listPerms.DisplayMember = "";
      if (_admin.IsRoleBased)
      {
        listPerms.DataSource = _admin.ExecuteProcedure("[Role].[ap_XL3_GetFolderInheritedPermissions]", new Object[,] {
            { "nRoles", GetRoleTable() },
            { "nWhoAmI", -1 },
            { "nFolderID", _folderID }
          });
      }
      else
      {
        listPerms.DataSource = _admin.RunSQL("ap_XL3_GetFolderInheritedPermissions @nWhoAmI = -1,@nFolderID=" + _folderID.ToString());
      }
      listPerms.DisplayMember= "cDescription";
    }

    /// <summary> Initial set up of the form - connect data up to the controls</summary>
    private void SetupControls()
    {
      // Each selection binds to a new table, and binding the same property twice throws, so the
      // old bindings are removed first.
      this.txtFolderID.DataBindings.Clear();
      this.txtDescription.DataBindings.Clear();
      // OnPropertyChanged writes into the row on every keystroke, which fires ColumnChanged and
      // marks the form as changed.
      this.txtFolderID.DataBindings.Add("Text", _folderTable, "nFolderID", true, DataSourceUpdateMode.OnPropertyChanged);
      this.txtDescription.DataBindings.Add("Text", _folderTable, "cName", true, DataSourceUpdateMode.OnPropertyChanged);
      UpdateManualControls();
    }

    /// <summary> Update the control state to account for special values </summary>
    private void UpdateManualControls()
    {
      // If the folder ID returned no row, the controls keep whatever they showed before.
      if (_folderTable.Rows.Count > 0)
      {
        DataRow row = _folderTable.Rows[0];
        if (_folderTable.Columns.Contains("cOveridePermissions"))
        {
          this.chkOveridePermssions.Checked = EditSQLTable.IsTrue(row["cOveridePermissions"]);
          this.chkDeleted.Checked = EditSQLTable.IsTrue(row["cDeleted"]);
          this.chkHidden.Checked = EditSQLTable.IsTrue(row["cIsHidden"]);
          this.txtDisplayOrder.Text = row["nOrder"].ToString();
          this.txtDisplayOrder.Enabled = this.chkHidden.Enabled = this.chkDeleted.Enabled = this.chkOveridePermssions.Enabled = true;
          this.tabControl1.Visible = true;
        }
        else
        {
          this.txtDisplayOrder.Enabled = this.chkHidden.Enabled = this.chkDeleted.Enabled = this.chkOveridePermssions.Enabled = false;
          this.tabControl1.Visible = false;
        }

        // A stored ARGB integer restores the panel colour, and DBNull shows as Transparent, the
        // same value SaveChanges turns back into DBNull.
        if ((row["nBackColour"] != null) && !(row["nBackColour"] is System.DBNull))
        {
          panBackcolour.BackColor = System.Drawing.Color.FromArgb((int)row["nBackColour"]);
        }
        else
        {
          panBackcolour.BackColor = System.Drawing.Color.Transparent;
        }

        if ((row["nForeColour"] != null) && !(row["nForeColour"] is System.DBNull))
        {
          panTextColour.BackColor = System.Drawing.Color.FromArgb((int)row["nForeColour"]);
        }
        else
        {
          panTextColour.BackColor = System.Drawing.Color.Transparent;
        }
      }
    }

    /// <summary> Event tracking</summary>
    private void _folderTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
    {
      // Any column edit, including typing in a bound text box, reports the form as changed.
      OnDataEdited();
      _dataChanged = true;
    }

    /// <summary> Event tracking</summary>
    private void _folderTable_RowChanged(object sender, DataRowChangeEventArgs e)
    {
      OnDataEdited();
      _dataChanged = true;
    }

    /// <summary> Event tracking</summary>
    private void folderPermission_DataEdited(object sender, EventArgs e)
    {
      OnDataEdited();
    }

    private void chkDeleted_CheckedChanged(object sender, EventArgs e)
    {
      // Comparing first means that loading the check box from the row in UpdateManualControls
      // writes nothing back; a user click stores a bool here, which SaveChanges then rewrites as
      // "Y" or "N".
      if (EditSQLTable.IsTrue(_folderTable.Rows[0]["cDeleted"]) != this.chkDeleted.Checked)
      {
        _folderTable.Rows[0]["cDeleted"] = this.chkDeleted.Checked;
      }
    }

    private void chkHidden_CheckedChanged(object sender, EventArgs e)
    {
      if (EditSQLTable.IsTrue(_folderTable.Rows[0]["cIsHidden"]) != this.chkHidden.Checked)
      {
        _folderTable.Rows[0]["cIsHidden"] = this.chkHidden.Checked;
      }
    }

    /// <summary> Event tracking</summary>
    private void chkOveridePermssions_CheckedChanged(object sender, EventArgs e)
    {
      if (EditSQLTable.IsTrue(_folderTable.Rows[0]["cOveridePermissions"]) != this.chkOveridePermssions.Checked)
      {
        _folderTable.Rows[0]["cOveridePermissions"] = this.chkOveridePermssions.Checked;
      }
    }

    /// <summary> DELETE a folder and all children (without hope of recovery)</summary>
    private void butDelete_Click(object sender, EventArgs e)
    {
      // Two confirmations are required before the purge runs.
      if (MessageBox.Show(
        "You are about to permanently delete the folder, any subfolders and all their contents. Are you sure you want to do this, there is no way to recover from this?",
        "Delete Folder",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Warning) == DialogResult.Yes)
      {
        if (MessageBox.Show(
          "Final warning! Everything in the selected folder: reports, folders and history will be permanently deleted. Continue?",
          "Delete Folder",
          MessageBoxButtons.YesNo,
          MessageBoxIcon.Question) == DialogResult.Yes)
        {
          // After the purge the structure is rebuilt, the detail panel is disabled and the tree is
          // reloaded, so the deleted folder can no longer be selected.
          _admin.RunSQL("adm_PurgeFolder " + this._folderID.ToString());
          _admin.RunSQL("ap_XL3_RebuildFolderStructure -1");
          this.splitContainer1.Panel2.Enabled = false;
          UpdateFolderTree();
        }
      }
    }

    /// <summary> Show the right popup menu </summary>
    private void mnuPopup_Opening(object sender, CancelEventArgs e)
    {
      // Adding a sub-folder needs a selected node to act as its parent.
      mnuSubFolder.Enabled = (this.tvwFolders.SelectedNode != null);
    }

    /// <summary> Create a popup menu above the selected item</summary>
    private void tvwFolders_MouseDown(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Right)
      {
        // Right-clicking selects the node under the pointer first, which loads that folder through
        // AfterSelect before the menu appears.
        this.tvwFolders.SelectedNode = this.tvwFolders.GetNodeAt(e.Location);
        this.mnuPopup.Show(this.tvwFolders.PointToScreen(e.Location));
      }
    }

    /// <summary> Add a new folder</summary>
    /// <param name="nparentid">Parent for the new folder</param>
    private void AddFolder(int nparentid)
    {
      // New folders are named 'New Folder', and the tree is rebuilt so the new node appears.
      _admin.RunSQL("adm_AddFolder " + nparentid.ToString() + ",'New Folder'");
      UpdateFolderTree();
    }

    /// <summary> Add folder at the top level</summary>
    private void mnuRootFolder_Click(object sender, EventArgs e)
    {
      if (ddlbRootFolder.SelectedValue is int)
      {
        AddFolder((int)ddlbRootFolder.SelectedValue);
      }
    }

    /// <summary> Add folder below the selected one</summary>
    private void mnuSubFolder_Click(object sender, EventArgs e)
    {
      int value;
      // The parent ID comes from the selected node's name, which holds its folder ID.
      if ((tvwFolders.SelectedNode != null) && (int.TryParse(tvwFolders.SelectedNode.Name, out value)))
      {
        AddFolder(value);
      }
    }

    private void txtDescription_TextChanged(object sender, EventArgs e)
    {
      if (tvwFolders.SelectedNode != null)
      {
        // The tree label follows the description as it is typed, before anything is saved.
        tvwFolders.SelectedNode.Text = txtDescription.Text;
      }
    }

    private void txtDescription_Validated(object sender, EventArgs e)
    {
    }

    private void butTextColour_Click(object sender, EventArgs e)
    {
      this.PickColour(this.panTextColour);
      // The chosen colour is held only in the panel until SaveChanges writes it to the row.
      _dataChanged = true;
      this.OnDataEdited();
    }

    private void PickColour(Panel panColour)
    {
      // The dialog opens on the panel's current colour.
      this.colorDialog1.Color = panColour.BackColor;
      if (this.colorDialog1.ShowDialog() == DialogResult.OK)
      {
        // If it's transparent replace with white
        panColour.BackColor = this.colorDialog1.Color == System.Drawing.Color.Transparent ? Color.White : this.colorDialog1.Color;
      }
    }

    private void butBackColour_Click(object sender, EventArgs e)
    {
      this.PickColour(this.panBackcolour);
      _dataChanged = true;
      this.OnDataEdited();
    }

    private void txtDisplayOrder_TextChanged(object sender, EventArgs e)
    {
      // Marks a change only when the parsed order differs from the stored value: if nOrder holds
      // the int 5, typing "05" parses to 5, is equal and changes nothing, while "6" marks a
      // change.
      if (_folderTable.Rows.Count > 0 && !GetOrderValue().Equals(_folderTable.Rows[0]["nOrder"]))
      {
        _dataChanged = true;
        this.OnDataEdited();
      }
    }

    private void button1_Click(object sender, EventArgs e)
    {
      // Clearing sets Transparent, which SaveChanges stores as DBNull for the back colour.
      this.panBackcolour.BackColor = Color.Transparent;
      _dataChanged = true;
      this.OnDataEdited();
    }

    private void button2_Click(object sender, EventArgs e)
    {
      // Same as the back-colour clear, for the text colour.
      this.panTextColour.BackColor = Color.Transparent;
      _dataChanged = true;
      this.OnDataEdited();
    }
  }
}
