/*
 * Lets the user pick a folder from a list returned by the adm_GetFolders query and edit that
 * folder's permissions in an embedded FolderPermissionControl. Changing the selected folder offers
 * to save any pending edits before the control is reloaded for the new folder ID. The
 * IEditSqlTable members pass has-changes, save and cancel straight through to the control. The
 * control's DataEdited event is raised again as this form's DataEdited, so a host sees edits
 * without knowing about the control.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Repository.Admin;
using TalmeVio.Resources;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Web.Config.Controls.SQLAdmin;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    public class FolderPermssions : BaseForm, IEditSqlTable
    {
        /// <summary>
        /// The admin connection
        /// </summary>
        private SQLAdminController _admin;

        /// <summary>
        /// The selected folder ID
        /// </summary>
        private int _folderID;

        /// <summary>
        /// Whether there are changes
        /// </summary>
        private bool _hasChanges;

        private IContainer components;
        private Label label1;
        private ComboBox ddlbFolder;
        private FolderPermissionControl folderPermission;

        public FolderPermssions(SQLAdminController admin)
        {
            InitializeComponent();
            InitForm();

            _admin = admin;
            // The control is initialised before the combo box is bound, because binding can raise
            // SelectedValueChanged and reload the control.
            folderPermission.InitControl(admin);            
            
            DataView dv = admin.RunSQL("adm_GetFolders").DefaultView;
            // The list is sorted by folder ID in descending order, and ToTable copies the rows in
            // that order, so the newest IDs appear first.
            dv.Sort = "nfolderid desc";
            ddlbFolder.DataSource = dv.ToTable();
            ddlbFolder.DisplayMember = "cName";
            ddlbFolder.ValueMember = "nFolderID";
        }

        private void ddlbFolder_SelectedValueChanged(object sender, EventArgs e)
        {
            // While the binding is still being set up, SelectedValue can be a row object instead
            // of an int; this check ignores those changes, so only a real folder ID loads
            // permissions.
            if(ddlbFolder.SelectedValue is int)
            {
                if(HasChanges())
                {
                    // Answering No does not cancel the switch: the edits are not saved and the new
                    // folder is still loaded below.
                    if(MessageBox.Show("Save changes to current folder?", TextResources.WebProductName, MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    {
                        SaveChanges();
                    }                        
                }
                
                // The ID is updated only after the save, so SaveChanges still works on the
                // permissions of the folder that was being edited.
                _folderID = (int)ddlbFolder.SelectedValue;
                folderPermission.PopulateFolderPermissions(_folderID);
            }
        }

        #region IEditSqlTable Members

        /// <summary>
        /// Indicates if there are changes
        /// </summary>
        /// <returns></returns>
        public bool HasChanges()
        {
            return folderPermission.HasChanges();
        }

        /// <summary>
        /// Save the changes
        /// </summary>
        public void SaveChanges()
        {
            folderPermission.SaveChanges();
        }

        /// <summary>
        /// Cancel changes
        /// </summary>
        public void CancelChanges()
        {
            folderPermission.CancelChanges();
        }

        /// <summary>
        /// The name of the table being edited
        /// </summary>
        /// <returns></returns>
        public string GetTableName()
        {
            return "Folder Permissions";
        }

        /// <summary>
        /// Fired when the data is edited
        /// </summary>
        public event EventHandler DataEdited;

        private void OnDataEdited()
        {
            // The handler is null when nothing has subscribed, so the event is raised only if a
            // listener exists.
            if (DataEdited != null) DataEdited(this, new EventArgs());
        }

        public void AppActivated()
        {
            
        }

        #endregion

        /// <summary>
        /// Relays the control's edit notification so the host can mark this table as changed.
        /// </summary>
        private void folderPermission_DataEdited(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FolderPermssions));
            this.label1 = new Label();
            this.ddlbFolder = new ComboBox();
            this.folderPermission = new FolderPermissionControl();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(36, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Folder";
            // 
            // ddlbFolder
            // 
            this.ddlbFolder.FormattingEnabled = true;
            this.ddlbFolder.Location = new Point(12, 29);
            this.ddlbFolder.Name = "ddlbFolder";
            this.ddlbFolder.Size = new Size(445, 21);
            this.ddlbFolder.TabIndex = 1;
            this.ddlbFolder.SelectedValueChanged += new EventHandler(this.ddlbFolder_SelectedValueChanged);
            // 
            // folderPermission
            // 
            this.folderPermission.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.folderPermission.Location = new Point(16, 57);
            this.folderPermission.Name = "folderPermission";
            this.folderPermission.Size = new Size(617, 420);
            this.folderPermission.TabIndex = 2;
            this.folderPermission.DataEdited += new EventHandler(this.folderPermission_DataEdited);
            // 
            // FolderPermssions
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(645, 489);
            this.Controls.Add(this.folderPermission);
            this.Controls.Add(this.ddlbFolder);
            this.Controls.Add(this.label1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "FolderPermssions";
            this.Text = "Edit Special Folder Permissions";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
