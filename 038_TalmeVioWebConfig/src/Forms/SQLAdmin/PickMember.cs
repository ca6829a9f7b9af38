/*
 * Modal picker that loads users, groups or both from adm_GetUsersAndGroups, passing Y/N flags, and
 * binds them to a list box that shows cSearchBy as a tooltip. Text typed in the filter box
 * rebuilds a view over the full table that matches on the display name or the search field. Each
 * change of selection stores the row's nMemberID and cMemberType in MemberID and MemberType, which
 * the caller reads after ShowDialog returns OK. The form closes with OK after a double-click or
 * the OK button; if nothing was ever selected, MemberID stays 0 and MemberType stays null.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using TalmeVio.Repository.Admin;
using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    public class PickMember: BaseForm
    {
        private bool _showGroups;
        
        private bool _showUsers;
        
        /// <summary>
        /// Full, unfiltered result of the query; each filter builds a fresh view over it.
        /// </summary>
        private DataTable _memberList;

        private SQLAdminController _admin;

        private IContainer components;
        private Button button1;
        private Button butOK;
        private TextBox txtFilter;
        private Label label1;
        private ListBoxWithToolTip listMembers;

        public PickMember(SQLAdminController admin, bool showGroups, bool showUsers)
        {
            InitializeComponent();
            InitForm();

            _showGroups = showGroups;
            _showUsers = showUsers;
            _admin = admin;

            _memberList = _admin.RunSQL("exec adm_GetUsersAndGroups '" + (showGroups?"Y":"N") +  "','" + (showUsers?"Y":"N") + "'");

            listMembers.DataSource = _memberList;
            listMembers.DisplayMember = "cDisplayName";
            listMembers.ValueMember = "nMemberID";
            listMembers.ToolTipMember = "cSearchBy";
        }

        private void txtFilter_TextChanged(object sender, EventArgs e)
        {
            // A new view over the full table on each keystroke keeps filters from stacking: "ab"
            // after "a" is not filtered from the "a" results.
            DataView dv = new DataView(_memberList);
            string filter = EscapeLikeValue(txtFilter.Text);
            // Matches anywhere in either column; an empty filter gives '%%' and shows every row.
            dv.RowFilter = "cDisplayname like '%"+filter+"%' or cSearchBy like '%"+filter+"%'";
            listMembers.DataSource = dv;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted LIKE pattern of a row filter
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                // Wrapping a wildcard or bracket in brackets makes it literal in a DataView
                // expression, so "50%" becomes "50[%]" and the pattern is '%50[%]%'.
                if (c == '*' || c == '%' || c == '[' || c == ']')
                {
                    sb.Append('[').Append(c).Append(']');
                }
                else if (c == '\'')
                {
                    // A single quote is doubled so it does not close the quoted pattern: "O'Neil"
                    // becomes "O''Neil".
                    sb.Append("''");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets or Sets the member ID
        /// </summary>
        public int MemberID { get; private set; }

        public string MemberType { get; private set; }

        private void listMembers_SelectedValueChanged(object sender, EventArgs e)
        {
            DataRowView drvMember = listMembers.SelectedItem as DataRowView;
            if (drvMember != null)
            {
                // The cast requires nMemberID to be an int column in the query result.
                MemberID = (int)drvMember["nMemberID"];
                MemberType = drvMember["cMemberType"].ToString();
            }
        }

        private void listMembers_DoubleClick(object sender, EventArgs e)
        {
            // Setting DialogResult closes the modal form; MemberID already holds the row that was
            // clicked, because selection fires before the double-click.
            DialogResult = System.Windows.Forms.DialogResult.OK;            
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PickMember));
            this.button1 = new Button();
            this.butOK = new Button();
            this.txtFilter = new TextBox();
            this.label1 = new Label();
            this.listMembers = new ListBoxWithToolTip();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.Location = new Point(320, 380);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 4;
            this.button1.Text = "Cancel";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new Point(239, 380);
            this.butOK.Name = "butOK";
            this.butOK.Size = new Size(75, 23);
            this.butOK.TabIndex = 3;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            // 
            // txtFilter
            // 
            this.txtFilter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtFilter.Location = new Point(12, 25);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new Size(383, 20);
            this.txtFilter.TabIndex = 1;
            this.txtFilter.TextChanged += new EventHandler(this.txtFilter_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(59, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Filter items:";
            // 
            // listMembers
            // 
            this.listMembers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listMembers.FormattingEnabled = true;
            this.listMembers.Location = new Point(12, 51);
            this.listMembers.Name = "listMembers";
            this.listMembers.Size = new Size(383, 316);
            this.listMembers.TabIndex = 2;
            this.listMembers.ToolTipMember = null;
            this.listMembers.SelectedValueChanged += new EventHandler(this.listMembers_SelectedValueChanged);
            this.listMembers.DoubleClick += new EventHandler(this.listMembers_DoubleClick);
            // 
            // PickMember
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(407, 415);
            this.Controls.Add(this.txtFilter);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listMembers);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.button1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "PickMember";
            this.Text = "Pick Member";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
