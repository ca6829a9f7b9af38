/*
 * Builds a nested layout of workbook items around one main item tile held in a table. Child
 * collections go in the second row when the table grows by columns, or in the second column when
 * it grows by rows. Each child keeps the same grow direction. FinalLayout stretches the main tile
 * across its children once they have all been added, and a string item gets no tile and becomes
 * the panel title instead.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer
{
    public class WorkbookItemCollection : UserControl
    {
        private bool _growCols;
        private Workbook _book;

        private RoundedPanel roundedPanel1;
        private ImageList imageCombine;
        private TableLayoutPanel tableItem;
        private WorkbookItemControl _mainItem;
        private System.ComponentModel.IContainer components = null;

        // Show a title on the surrounding panel
        public void SetTitle(string strTitle)
        {
            this.roundedPanel1.Title = strTitle;
            this.roundedPanel1.TitleVisible = true;
            this.roundedPanel1.DrawBorder = true;
            // Shifts the table down to make room for the title, and each call moves it another 20
            // pixels.
            this.tableItem.Top += 20;
        }

        public WorkbookItemCollection(WorkbookItem mainItem, TableLayoutPanelGrowStyle growStyle, Workbook book)
        {
            _book = book;
            InitializeComponent();
            _mainItem.InitWorkbookItemControl(mainItem, book);

            this.tableItem.GrowStyle = growStyle;
            _growCols = (growStyle == TableLayoutPanelGrowStyle.AddColumns);

            if (_growCols)
            {
                this.tableItem.RowCount = 2;
            }
            else
            {
                this.tableItem.ColumnCount = 2;
            }

            if(mainItem.IsString )
            {
                _mainItem.Visible = false;
                SetTitle(mainItem.GetCaption(book));
                this.tableItem.BringToFront();
            }
        }

        internal void FinalLayout()
        {
            if (_growCols)
            {
                // Controls.Count includes the main tile, so one main tile and three children give
                // a span of 4. Call this only after the last AddItem.
                this.tableItem.SetColumnSpan(_mainItem, this.tableItem.Controls.Count);
            }
            else
            {
                this.tableItem.SetRowSpan(_mainItem, this.tableItem.Controls.Count);
            }
        }

        internal WorkbookItemCollection AddItem(WorkbookItem item)
        {
            WorkbookItemCollection workbookItemControl = new WorkbookItemCollection(item, _growCols ? TableLayoutPanelGrowStyle.AddColumns : TableLayoutPanelGrowStyle.AddRows, _book);

            // Add to the oposite
            this.tableItem.Controls.Add(workbookItemControl, _growCols ? 0 : 1, _growCols ? 1 : 0);
            // The border is drawn only once the collection has a child or a title.
            this.roundedPanel1.DrawBorder = true;

            return workbookItemControl;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WorkbookItemCollection));
            this.imageCombine = new ImageList(this.components);
            this.roundedPanel1 = new RoundedPanel(this.components);
            this.tableItem = new TableLayoutPanel();
            this._mainItem = new WorkbookItemControl();
            this.roundedPanel1.SuspendLayout();
            this.tableItem.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageCombine
            // 
            this.imageCombine.ImageStream = ((ImageListStreamer)(resources.GetObject("imageCombine.ImageStream")));
            this.imageCombine.TransparentColor = Color.Transparent;
            this.imageCombine.Images.SetKeyName(0, "add.png");
            this.imageCombine.Images.SetKeyName(1, "arrow_down_blue.png");
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.AutoSize = true;
            this.roundedPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.roundedPanel1.BackColor = SystemColors.Info;
            this.roundedPanel1.BorderColor = Color.SlateGray;
            this.roundedPanel1.BorderColorDisabled = Color.LightGray;
            this.roundedPanel1.Controls.Add(this.tableItem);
            this.roundedPanel1.DrawBorder = false;
            this.roundedPanel1.Location = new Point(0, 0);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new Padding(2);
            this.roundedPanel1.Size = new Size(52, 58);
            this.roundedPanel1.TabIndex = 2;
            this.roundedPanel1.Title = "label1";
            this.roundedPanel1.TitleIndented = false;
            this.roundedPanel1.TitleVisible = false;
            // 
            // tableItem
            // 
            this.tableItem.AutoSize = true;
            this.tableItem.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableItem.ColumnCount = 1;
            this.tableItem.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableItem.Controls.Add(this._mainItem, 0, 0);
            this.tableItem.Location = new Point(1, 1);
            this.tableItem.Margin = new Padding(0);
            this.tableItem.Name = "tableItem";
            this.tableItem.RowCount = 1;
            this.tableItem.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableItem.Size = new Size(49, 55);
            this.tableItem.TabIndex = 1;
            // 
            // _mainItem
            // 
            this._mainItem.Anchor = AnchorStyles.None;
            this._mainItem.AutoSize = true;
            this._mainItem.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._mainItem.Location = new Point(3, 3);
            this._mainItem.Name = "_mainItem";
            this._mainItem.Size = new Size(43, 49);
            this._mainItem.TabIndex = 0;
            // 
            // WorkbookItemCollection
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.roundedPanel1);
            this.Name = "WorkbookItemCollection";
            this.Size = new Size(55, 61);
            this.roundedPanel1.ResumeLayout(false);
            this.roundedPanel1.PerformLayout();
            this.tableItem.ResumeLayout(false);
            this.tableItem.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
