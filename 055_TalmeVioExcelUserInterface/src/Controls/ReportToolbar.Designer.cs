namespace TalmeVio.Excel.UserInterface.Controls
{
    partial class ReportToolbar
    {
        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.mnuNewReport = new System.Windows.Forms.ToolStripButton();
            this.mnuOpenReport = new System.Windows.Forms.ToolStripButton();
            this.mnuSaveReport = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuAddFavorite = new System.Windows.Forms.ToolStripButton();
            this.mnuFavs = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.butClearDrills = new System.Windows.Forms.ToolStripButton();
            this.butWriteable = new System.Windows.Forms.ToolStripButton();
            this.butRemoveEmptyRows = new System.Windows.Forms.ToolStripButton();
            this.butRemoveEmptyColumns = new System.Windows.Forms.ToolStripButton();
            this.butToggleSetFunctionLink = new System.Windows.Forms.ToolStripButton();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.mnuConnections = new System.Windows.Forms.ToolStripDropDownButton();
            this.SuspendLayout();
            // 
            // ReportToolbar
            // 
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuNewReport,
            this.mnuOpenReport,
            this.mnuSaveReport,
            this.toolStripSeparator1,
            this.mnuAddFavorite,
            this.mnuFavs,
            this.toolStripSeparator2,
            this.butClearDrills,
            this.butWriteable,
            this.butRemoveEmptyRows,
            this.butRemoveEmptyColumns,
            this.butToggleSetFunctionLink,
            this.toolStripSeparator3,
            this.mnuConnections});
            // 
            // mnuNewReport
            // 
            this.mnuNewReport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.mnuNewReport.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.document_plain_new1;
            this.mnuNewReport.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.mnuNewReport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuNewReport.Name = "mnuNewReport";
            this.mnuNewReport.Size = new System.Drawing.Size(23, 22);
            this.mnuNewReport.Text = "repNewReport";
            this.mnuNewReport.Click += new System.EventHandler(this.mnuNewReport_Click);
            // 
            // mnuOpenReport
            // 
            this.mnuOpenReport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.mnuOpenReport.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.folder_out;
            this.mnuOpenReport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuOpenReport.Name = "mnuOpenReport";
            this.mnuOpenReport.Size = new System.Drawing.Size(23, 22);
            this.mnuOpenReport.Text = "repOpenReport";
            this.mnuOpenReport.Click += new System.EventHandler(this.mnuOpenReport_Click);
            // 
            // mnuSaveReport
            // 
            this.mnuSaveReport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.mnuSaveReport.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.disk_blue;
            this.mnuSaveReport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuSaveReport.Name = "mnuSaveReport";
            this.mnuSaveReport.Size = new System.Drawing.Size(23, 22);
            this.mnuSaveReport.Text = "repSaveReport";
            this.mnuSaveReport.Click += new System.EventHandler(this.mnuSaveReport_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // mnuAddFavorite
            // 
            this.mnuAddFavorite.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.mnuAddFavorite.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.favadd;
            this.mnuAddFavorite.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.mnuAddFavorite.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuAddFavorite.Name = "mnuAddFavorite";
            this.mnuAddFavorite.Size = new System.Drawing.Size(23, 22);
            this.mnuAddFavorite.Text = "repAddToFavourites";
            this.mnuAddFavorite.Click += new System.EventHandler(this.mnuAddFavorite_Click);
            // 
            // mnuFavs
            // 
            this.mnuFavs.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.fav1;
            this.mnuFavs.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.mnuFavs.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuFavs.Name = "mnuFavs";
            this.mnuFavs.Size = new System.Drawing.Size(86, 22);
            this.mnuFavs.Text = "repFavourites";
            this.mnuFavs.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.mnuFavs_DropDownItemClicked);
            // 
            // mnuConnections
            // 
            this.mnuConnections.Name = "mnuConnections";
            this.mnuConnections.Size = new System.Drawing.Size(200, 22);
            this.mnuConnections.Text = "repChangeConnection";
            this.mnuConnections.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.mnuConnections.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.mnuConnections_DropDownItemClicked);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // butClearDrills
            // 
            this.butClearDrills.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butClearDrills.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.cleardrills;
            this.butClearDrills.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.butClearDrills.Name = "butClearDrills";
            this.butClearDrills.Size = new System.Drawing.Size(23, 22);
            this.butClearDrills.Text = "repClearDrills";
            this.butClearDrills.Click += new System.EventHandler(this.butClearDrills_Click);
            // 
            // butWriteable
            // 
            this.butWriteable.CheckOnClick = true;
            this.butWriteable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butWriteable.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.Writeable;
            this.butWriteable.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.butWriteable.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butWriteable.Name = "butWriteable";
            this.butWriteable.Size = new System.Drawing.Size(23, 22);
            this.butWriteable.Text = "repWriteable";
            this.butWriteable.Click += new System.EventHandler(this.butWriteable_Click);
            // 
            // butRemoveEmptyRows
            // 
            this.butRemoveEmptyRows.CheckOnClick = true;
            this.butRemoveEmptyRows.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butRemoveEmptyRows.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.removerows;
            this.butRemoveEmptyRows.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.SizeToFit;
            this.butRemoveEmptyRows.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butRemoveEmptyRows.Name = "butRemoveEmptyRows";
            this.butRemoveEmptyRows.Size = new System.Drawing.Size(23, 22);
            this.butRemoveEmptyRows.Text = "repRemoveEmptyRows";
            this.butRemoveEmptyRows.Click += new System.EventHandler(this.butRemoveEmptyRows_Click);
            // 
            // butRemoveEmptyColumns
            // 
            this.butRemoveEmptyColumns.CheckOnClick = true;
            this.butRemoveEmptyColumns.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butRemoveEmptyColumns.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.removecols;
            this.butRemoveEmptyColumns.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.SizeToFit;
            this.butRemoveEmptyColumns.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butRemoveEmptyColumns.Name = "butRemoveEmptyColumns";
            this.butRemoveEmptyColumns.Size = new System.Drawing.Size(23, 22);
            this.butRemoveEmptyColumns.Text = "repRemoveEmptyColumns";
            this.butRemoveEmptyColumns.Click += new System.EventHandler(this.butRemoveEmptyColumns_Click);
            // 
            // butToggleSetFunctionLink
            // 
            this.butToggleSetFunctionLink.CheckOnClick = true;
            this.butToggleSetFunctionLink.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butToggleSetFunctionLink.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.reportlink;
            this.butToggleSetFunctionLink.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.butToggleSetFunctionLink.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butToggleSetFunctionLink.Name = "butToggleSetFunctionLink";
            this.butToggleSetFunctionLink.Size = new System.Drawing.Size(23, 22);
            this.butToggleSetFunctionLink.Text = "repSetFunctionLink";
            this.butToggleSetFunctionLink.Click += new System.EventHandler(this.butToggleSetFunctionLink_Click);
            this.ResumeLayout(true);
        }

        #endregion

        private System.Windows.Forms.ToolStripButton mnuOpenReport;
        private System.Windows.Forms.ToolStripButton mnuSaveReport;
        private System.Windows.Forms.ToolStripButton mnuNewReport;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton mnuAddFavorite;
        private System.Windows.Forms.ToolStripDropDownButton mnuFavs;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton butClearDrills;
        private System.Windows.Forms.ToolStripButton butWriteable;
        private System.Windows.Forms.ToolStripButton butRemoveEmptyRows;
        private System.Windows.Forms.ToolStripButton butRemoveEmptyColumns;
        private System.Windows.Forms.ToolStripButton butToggleSetFunctionLink;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ToolStripDropDownItem mnuConnections;
    }
}
