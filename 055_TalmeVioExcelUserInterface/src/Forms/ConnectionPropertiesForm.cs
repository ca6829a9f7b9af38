/*
 * Shows connection properties as editable name/value rows in a grid and returns the edited set as
 * a dictionary. The constructor copies the given properties into a two-column DataTable, sorted by
 * name, and binds the grid to it. The ConnectionProperties getter reads that table back. OK and
 * Cancel only set the dialog result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Data;
using TalmeVio.Resources;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Provides a form to edit connection properties.
	/// </summary>
	public class ConnectionPropertiesForm : BaseForm
	{
		private WorkbookSet _wbs;
		private Connection _conn;

		/// <summary>
		/// Initializes a new instance of the ConnectionPropertiesForm class.
		/// </summary>
		public ConnectionPropertiesForm(WorkbookSet wbs, Connection conn)
			: this(wbs, conn.Properties)
		{
			// Runs after the chained constructor has already filled the grid from conn.Properties.
			_conn = conn;
		}

		/// <summary>
		/// Initializes a new instance of the ConnectionPropertiesForm class.
		/// </summary>
		public ConnectionPropertiesForm(WorkbookSet wbs, IDictionary<string, string> props)
		{
			_wbs = wbs;

			// Initialize the form
			InitializeComponent();

			// Without this the grid would add its own columns for the table; the two designer
			// columns bind to it by DataPropertyName instead.
			propsGrid.AutoGenerateColumns = false;

			UpdateForm(this);

			_props = new DataTable();
			_props.Columns.Add(new DataColumn("PropName", typeof(string)));
			_props.Columns.Add(new DataColumn("PropValue", typeof(string)));

			if (props != null)
			{
				// Rows are ordered by key, ignoring case under the current culture; a null props
				// leaves the table empty.
				foreach (KeyValuePair<string, string> p in props.OrderBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase))
				{
					// Skip connection "exploder" properties.
					if (!p.Key.StartsWith("xl3", StringComparison.InvariantCultureIgnoreCase))
						_props.Rows.Add(new object[] { p.Key, p.Value });
				}
			}

			propsGrid.DataSource = _props;
		}

		private DataTable _props;
		/// <summary>
		/// Gets the connection properties specified by the user.
		/// </summary>
		public Dictionary<string, string> ConnectionProperties
		{
			get
			{
				var ret = new Dictionary<string, string>();
				// Built fresh on every read from the table's current rows. Rows whose name is
				// DBNull or empty are skipped, and two rows with the same name make Dictionary.Add
				// throw.
				foreach (DataRow row in _props.Rows)
				{
					string pn = row[0] as string;
					string pv = row[1] as string;
					if (!string.IsNullOrEmpty(pn))
					{ ret.Add(pn, pv); }
				}
				return ret;
			}
		}

		#region Component Designer code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button cancel;
		private BufferedDataGridView propsGrid;
		private DataGridViewTextBoxColumn PropName;
		private DataGridViewTextBoxColumn PropValue;

		/// <summary>
		/// Initializes the component.
		/// </summary>
		private void InitializeComponent()
		{
			ok = new System.Windows.Forms.Button();
			cancel = new System.Windows.Forms.Button();
			propsGrid = new TalmeVio.Excel.UserInterface.BufferedDataGridView();
			PropName = new DataGridViewTextBoxColumn();
			PropValue = new DataGridViewTextBoxColumn();
			((ISupportInitialize)(propsGrid)).BeginInit();
			SuspendLayout();
			//
			// butBaseHelp
			//
			butBaseHelp.Location = new Point(3, 324);
			//
			// ok
			//
			ok.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			ok.Location = new System.Drawing.Point(295, 324);
			ok.Name = "ok";
			ok.Size = new System.Drawing.Size(75, 23);
			ok.TabIndex = 1;
			ok.Text = "OK";
			ok.UseVisualStyleBackColor = true;
			//
			// cancel
			//
			cancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			cancel.Location = new System.Drawing.Point(376, 324);
			cancel.Name = "cancel";
			cancel.Size = new System.Drawing.Size(75, 23);
			cancel.TabIndex = 2;
			cancel.Text = "Cancel";
			cancel.UseVisualStyleBackColor = true;
			//
			// propsGrid
			//
			propsGrid.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
			| AnchorStyles.Left)
			| AnchorStyles.Right)));
			propsGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			propsGrid.Columns.AddRange(new DataGridViewColumn[] { PropName, PropValue });
			propsGrid.Location = new System.Drawing.Point(12, 12);
			propsGrid.Name = "propsGrid";
			propsGrid.Size = new System.Drawing.Size(439, 306);
			propsGrid.TabIndex = 0;
			//
			// PropName
			//
			PropName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			PropName.DataPropertyName = "PropName";
			PropName.HeaderText = "PropName";
			PropName.Name = "PropName";
			//
			// PropValue
			//
			PropValue.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			PropValue.DataPropertyName = "PropValue";
			PropValue.HeaderText = "PropValue";
			PropValue.Name = "PropValue";
			//
			// ConnectionPropertiesForm
			//
			AcceptButton = ok;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			CancelButton = cancel;
			ClientSize = new System.Drawing.Size(463, 359);
			Controls.Add(cancel);
			Controls.Add(propsGrid);
			Controls.Add(ok);
			Name = "ConnectionPropertiesForm";
			Text = "ConnectionPropertiesForm";
			Controls.SetChildIndex(ok, 0);
			Controls.SetChildIndex(propsGrid, 0);
			Controls.SetChildIndex(cancel, 0);
			Controls.SetChildIndex(butBaseHelp, 0);
			((ISupportInitialize)(propsGrid)).EndInit();
			ResumeLayout(false);
		}
		#endregion Component Designer code

	}
}
