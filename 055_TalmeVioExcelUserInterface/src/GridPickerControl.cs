namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;

	using TalmeVio.Excel.Model;
	using TalmeVio.Excel.UserInterface.Controls;
	using TalmeVio.Model;
	using Workbook = TalmeVio.Excel.Model.Workbook;
	using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

	public class GridPickerControl : UserControl
	{
		private WorkbookSet m_oWorkbookSet;
		private Workbook m_oWorkbook;
		private ComboBox ddlbGridList;
		private ExcelRangePicker butRange;

		#region properties
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Grid SelectedGrid
		{
			get
			{
				// Null when nothing is selected.
				return ((Grid)ddlbGridList.SelectedItem);
			}
			set
			{
				ddlbGridList.SelectedItem = value;
			}
		}

		#endregion

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public GridPickerControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Must be called before the range button is used, because butRange_RangeSelected reads
		/// m_oWorkbookSet. The grids of every worksheet are listed in sheet order.
		/// </summary>
		public void InitGridPickerControl(WorkbookSet oWorkbookSet, Workbook oWb)
		{
			m_oWorkbookSet = oWorkbookSet;
			m_oWorkbook = oWb;

			// Cleared first so that calling this again replaces the list instead of duplicating
			// grids.
			ddlbGridList.Items.Clear();

			foreach (TalmeVio.Excel.Model.Worksheet oSht in oWb.Worksheets)
			{
				foreach (Grid oGrid in oSht.Grids)
				{
					ddlbGridList.Items.Add(oGrid);
				}
			}

			butRange.InitExcelRangePicker(oWorkbookSet);
		}

        /// <summary>
        /// Handles the SelectedIndexChanged event of the comboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles the RangeSelected event of the butRange control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void butRange_RangeSelected(object sender, EventArgs e)
        {
            // A range that lies outside every grid leaves the current selection alone.
            var grid = m_oWorkbookSet.GetGrid(butRange.ExcelSelectionRange);
			if (grid != null)
            {
                // Matched with Equals against the listed grids, so the returned Grid must equal
                // one added in InitGridPickerControl.
                ddlbGridList.SelectedItem = grid;
            }
        }

		#region Component Designer generated code


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ddlbGridList = new System.Windows.Forms.ComboBox();
			this.butRange = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.SuspendLayout();
			// 
			// ddlbGridList
			// 
			this.ddlbGridList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbGridList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbGridList.FormattingEnabled = true;
			this.ddlbGridList.Location = new System.Drawing.Point(0, 0);
			this.ddlbGridList.Name = "ddlbGridList";
			this.ddlbGridList.Size = new System.Drawing.Size(166, 21);
			this.ddlbGridList.TabIndex = 0;
            ddlbGridList.SelectedIndexChanged += new System.EventHandler(comboBox1_SelectedIndexChanged);
			// 
			// butRange
			// 
			this.butRange.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butRange.Location = new System.Drawing.Point(172, 0);
			this.butRange.Name = "butRange";
			this.butRange.ShowTextbox = false;
			this.butRange.Size = new System.Drawing.Size(25, 21);
			this.butRange.TabIndex = 1;
            this.butRange.RangeSelected += new System.EventHandler(this.butRange_RangeSelected);
			// 
			// GridPickerControl
			// 
			this.Controls.Add(this.butRange);
			this.Controls.Add(this.ddlbGridList);
			this.MaximumSize = new System.Drawing.Size(1000000, 21);
			this.MinimumSize = new System.Drawing.Size(0, 21);
			this.Name = "GridPickerControl";
			this.Size = new System.Drawing.Size(197, 21);
			this.ResumeLayout(false);

		}

		#endregion
	}
}
