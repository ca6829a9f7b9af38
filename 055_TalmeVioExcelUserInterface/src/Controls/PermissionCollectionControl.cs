/*
 * An editor grid for one permission collection, whose key is one of three enum types. Each
 * InitPermissionCollectionControl overload stores its collection in its own field and calls
 * SetupGrid. SetupGrid adds one row per enum value, holding the permission and its current
 * PermissionAllowed level. Display names come from text resources, and rows whose permission has
 * no resource text are hidden. SavePermissions commits any open edit and then writes every row,
 * hidden ones included, back into the stored collection. When more than one field is set,
 * SavePermissions uses the first non-null one in the order grid, book, small multiple.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class PermissionCollectionControl : BaseUserControl
	{
		/// <summary>
		/// Only the field set by the Init overload that was called is non-null; SavePermissions
		/// picks its target from these three fields.
		/// </summary>
		private PermissionCollection<GridPermissions> m_oGridPermissions;
		private PermissionCollection<BookPermissions> m_oWBPermissions;
		private PermissionCollection<SmallMultiplePermissions> m_oSmcPermissions;

		private System.Windows.Forms.DataGridView grdOptions;
		private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
		private System.Windows.Forms.DataGridViewComboBoxColumn colPermission;
		private System.Windows.Forms.DataGridViewComboBoxColumn colLevel;
		private System.Windows.Forms.Button btnSetAllToNo;
		private System.Windows.Forms.Panel panel1;
		private System.ComponentModel.IContainer components = null;

		public PermissionCollectionControl()
		{
			InitializeComponent();

			BaseUserControl.UpdateControls( this.Controls );
		}

		public void InitPermissionCollectionControl(PermissionCollection<BookPermissions> oPermissions)
		{
			m_oWBPermissions = oPermissions;
            SetupGrid(oPermissions);
		}

		public void InitPermissionCollectionControl(PermissionCollection<GridPermissions> oPermissions)
        {
            m_oGridPermissions = oPermissions;
            SetupGrid(oPermissions);
        }

        public void InitPermissionCollectionControl(PermissionCollection<SmallMultiplePermissions> oPermissions)
        {
			m_oSmcPermissions = oPermissions;
            SetupGrid<SmallMultiplePermissions>(oPermissions);
        }

        private void SetupGrid<T>(PermissionCollection<T> oPermissions) where T : struct
        {
            // Columns come from the designer, and each row is filled by position: cell 0 is
            // colPermission and cell 1 is colLevel.
            grdOptions.AutoGenerateColumns = false;
            colLevel.DataSource = PermissionChoice.GetChoices(typeof(PermissionAllowed));
            colLevel.DisplayMember = "Name";
            colLevel.ValueMember = "Value";
            colPermission.DataSource = PermissionChoice.GetChoices(typeof(T));
            colPermission.DisplayMember = "Name";
            colPermission.ValueMember = "Value";

            // Enum.GetValues throws if T is not an enum, so T must be one of the permission enums
            // and not just any struct.
            foreach (T oPerm in System.Enum.GetValues(typeof(T)))
            {
                grdOptions.Rows.Add(oPerm, oPermissions.IsAllowed[oPerm]);
            }

            // Not all permissions are applicable here.  So hide them
            for (int iRow = 0; iRow < grdOptions.Rows.Count; iRow++)
            {
                // colPermission shows the Name of the choice whose Value equals the cell. A
                // permission left out by GetChoices therefore formats as empty, and its row is
                // hidden.
                object oValue = grdOptions.Rows[iRow].Cells[0].FormattedValue;
                if ((null == oValue) || (oValue.ToString() == ""))
                {
                    grdOptions.Rows[iRow].Visible = false;
                }
            }
        }

        /// <summary>
        /// Name and Value are bound by the strings in DisplayMember and ValueMember, so renaming
        /// either property breaks the combo columns.
        /// </summary>
        private class PermissionChoice
        {
            public string Name { get; private set; }
            public object Value { get; private set; }

            public PermissionChoice(string sName, object value)
            {
                Name = sName;
                Value = value;
            }

            static public List<PermissionChoice> GetChoices(Type oType)
            {
                List<PermissionChoice> aoChoices = new List<PermissionChoice>();

                foreach (var oVal in System.Enum.GetValues(oType))
                {
                    // The resource key is the enum type name followed by the value name. A lookup
                    // that returns the key unchanged is treated as having no text, and that value
                    // is left out of the choices.
                    string sName = oType.Name + oVal.ToString();
                    string sText = TextResources.GetString( sName );
                    if ( sText != sName )
                    {
                        aoChoices.Add(new PermissionChoice(TextResources.GetString(oType.Name + oVal.ToString()), oVal));
                    }
                }
                return aoChoices;
            }
        }

        /// <summary>
        /// An empty handler stops DataGridView from showing its default error dialog when a cell
        /// value has no matching combo item.
        /// </summary>
        private void grdOptions_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Nothing - because we don't want any errors
        }

        private void btnSetAllToNo_Click(object sender, EventArgs e)
        {
            for (int iRow = 0; iRow < grdOptions.Rows.Count; iRow++)
            {
                // Hidden rows keep their loaded level, and SavePermissions writes that level back
                // unchanged.
                if (grdOptions.Rows[iRow].Visible)
                {
                    grdOptions["colLevel", iRow].Value = PermissionAllowed.Denied;
                }
            }
        }

        public void SavePermissions()
        {
            // With EditOnEnter, the focused cell may still be in edit mode; EndEdit commits it so
            // the loop below reads the new value.
            grdOptions.EndEdit(); // Force complete of edit
    
            if (m_oGridPermissions != null)
            {
                SavePermissions<GridPermissions>(m_oGridPermissions);
            }
            else if (m_oWBPermissions != null)
            {
                SavePermissions<BookPermissions>(m_oWBPermissions);
            }
            else if (m_oSmcPermissions != null)
            {
                SavePermissions<SmallMultiplePermissions>(m_oSmcPermissions);
            }
        }

        private void SavePermissions<T>(PermissionCollection<T> oPermissions) where T : struct
        {
            // Loop through the grid updating the values in the associated object
            for (int iRow = 0; iRow < grdOptions.Rows.Count; iRow++)
            {
                // Both casts unbox the stored cell values. This depends on column 0 holding a T
                // and column 1 holding a PermissionAllowed, as SetupGrid and the level combo put
                // them there.
                T oPerm = (T)grdOptions[0, iRow].Value;
                PermissionAllowed oPermAllowed = (PermissionAllowed)grdOptions[1, iRow].Value;

                oPermissions.IsAllowed[oPerm] = oPermAllowed;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.grdOptions = new System.Windows.Forms.DataGridView();
            this.colPermission = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colLevel = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.btnSetAllToNo = new System.Windows.Forms.Button();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.grdOptions)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // grdOptions
            // 
            this.grdOptions.AllowUserToAddRows = false;
            this.grdOptions.AllowUserToDeleteRows = false;
            this.grdOptions.AllowUserToResizeColumns = false;
            this.grdOptions.AllowUserToResizeRows = false;
            this.grdOptions.CausesValidation = false;
            this.grdOptions.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdOptions.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colPermission,
            this.colLevel});
            this.grdOptions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grdOptions.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.grdOptions.Location = new System.Drawing.Point(0, 0);
            this.grdOptions.MultiSelect = false;
            this.grdOptions.Name = "grdOptions";
            this.grdOptions.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.grdOptions.RowHeadersVisible = false;
            this.grdOptions.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.grdOptions.ShowEditingIcon = false;
            this.grdOptions.ShowRowErrors = false;
            this.grdOptions.Size = new System.Drawing.Size(513, 192);
            this.grdOptions.TabIndex = 0;
            this.grdOptions.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.grdOptions_DataError);
            // 
            // colPermission
            // 
            this.colPermission.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colPermission.DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.Nothing;
            this.colPermission.FillWeight = 50F;
            this.colPermission.HeaderText = "Permission";
            this.colPermission.Name = "colPermission";
            this.colPermission.ReadOnly = true;
            this.colPermission.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colPermission.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // colLevel
            // 
            this.colLevel.AutoComplete = false;
            this.colLevel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colLevel.FillWeight = 50F;
            this.colLevel.HeaderText = "Access";
            this.colLevel.Name = "colLevel";
            // 
            // btnSetAllToNo
            // 
            this.btnSetAllToNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSetAllToNo.Location = new System.Drawing.Point(389, 6);
            this.btnSetAllToNo.Name = "btnSetAllToNo";
            this.btnSetAllToNo.Size = new System.Drawing.Size(100, 23);
            this.btnSetAllToNo.TabIndex = 1;
            this.btnSetAllToNo.Text = "btnSetAllToNo";
            this.btnSetAllToNo.UseVisualStyleBackColor = true;
            this.btnSetAllToNo.Click += new System.EventHandler(this.btnSetAllToNo_Click);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dataGridViewTextBoxColumn1.FillWeight = 50F;
            this.dataGridViewTextBoxColumn1.HeaderText = "Permission";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            this.dataGridViewTextBoxColumn1.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnSetAllToNo);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 192);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(513, 31);
            this.panel1.TabIndex = 2;
            // 
            // PermissionCollectionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.grdOptions);
            this.Controls.Add(this.panel1);
            this.Name = "PermissionCollectionControl";
            this.Size = new System.Drawing.Size(513, 223);
            ((System.ComponentModel.ISupportInitialize)(this.grdOptions)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
