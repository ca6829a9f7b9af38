/*
 * Shows a workbook item as an icon above a caption and opens a detail popup when the mouse hovers
 * over the icon. WorkbookItem wraps any object and supplies the caption, a type name that selects
 * the icon, and typed views for grids and slicers. InitWorkbookItemControl must run before the
 * first hover, because the popup is built from the stored item and workbook.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer
{
    public class WorkbookItemControl : UserControl
    {
        // To attach popup when hovered over
        private WorkbookItemPopup _popUp;
        
        // Contents for easy tag
        private WorkbookItem _item;
        // And workbook for easy access to caption
        private Workbook _book;

        private RoundedPanel roundedPanel1;
        private Label _label;
        private PictureBox pictureBox1;
        private ImageList imgIcons;
        private IContainer components = null;

        public WorkbookItemControl()
        {
            InitializeComponent();
            this.pictureBox1.MouseHover += new EventHandler(pictureBox1_MouseHover);
        }

        void pictureBox1_MouseHover(object sender, EventArgs e)
        {
            if (_popUp == null)
            {
                // The popup is created once, on the first hover, and then reused, so a later
                // InitWorkbookItemControl call does not rebuild it.
                _popUp = new WorkbookItemPopup(_item, _book);
            }

            if (_popUp.Visible == false)
            {
                _popUp.ShowPopup(this.RectangleToScreen(pictureBox1.Bounds), 
                    ()=> this.Focus());
            }
        }

        // Set the label and icon
        public void InitWorkbookItemControl(WorkbookItem item, Workbook book)
        {
            _label.Text = item.GetCaption(book);

            // Save item
            _item = item;
            _book = book;

            // Find the icon
            string typeName = item.TypeName;
            // Icon keys are runtime type names. For example, a Grid item picks "Grid", while a
            // string item, whose type name is "String", has no key and falls back to "Default".
            if (imgIcons.Images.ContainsKey(typeName))
            {
                pictureBox1.Image = imgIcons.Images[typeName];
            }
            else
            {
                // Default
                pictureBox1.Image = imgIcons.Images["Default"];
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // The popup is not registered in components, so it is disposed here separately.
            if (disposing)
            {
                if (_popUp != null)
                {
                    _popUp.Dispose();
                    _popUp = null;
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(WorkbookItemControl));
            this.imgIcons = new ImageList(this.components);
            this.roundedPanel1 = new RoundedPanel(this.components);
            this._label = new Label();
            this.pictureBox1 = new PictureBox();
            this.roundedPanel1.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // imgIcons
            // 
            this.imgIcons.ImageStream = ((ImageListStreamer)(resources.GetObject("imgIcons.ImageStream")));
            this.imgIcons.TransparentColor = Color.Transparent;
            this.imgIcons.Images.SetKeyName(0, "DimensionSlicer");
            this.imgIcons.Images.SetKeyName(1, "Grid");
            this.imgIcons.Images.SetKeyName(2, "Default");
            this.imgIcons.Images.SetKeyName(3, "Workbook");
            this.imgIcons.Images.SetKeyName(4, "Worksheet");
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.AutoSize = true;
            this.roundedPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.roundedPanel1.BorderColor = Color.SlateGray;
            this.roundedPanel1.BorderColorDisabled = Color.LightGray;
            this.roundedPanel1.Controls.Add(this._label);
            this.roundedPanel1.Controls.Add(this.pictureBox1);
            this.roundedPanel1.Dock = DockStyle.Fill;
            this.roundedPanel1.DrawBorder = false;
            this.roundedPanel1.Location = new Point(0, 0);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new Padding(3);
            this.roundedPanel1.Size = new Size(43, 49);
            this.roundedPanel1.TabIndex = 0;
            this.roundedPanel1.Title = "label1";
            this.roundedPanel1.TitleIndented = false;
            this.roundedPanel1.TitleVisible = false;
            // 
            // _label
            // 
            this._label.AutoSize = true;
            this._label.Dock = DockStyle.Fill;
            this._label.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this._label.Location = new Point(3, 33);
            this._label.MaximumSize = new Size(100, 0);
            this._label.Name = "_label";
            this._label.Size = new Size(37, 13);
            this._label.TabIndex = 2;
            this._label.Text = "label1";
            this._label.TextAlign = ContentAlignment.BottomCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = DockStyle.Top;
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new Point(3, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(37, 30);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // WorkbookItemControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.roundedPanel1);
            this.Name = "WorkbookItemControl";
            this.Size = new Size(43, 49);
            this.roundedPanel1.ResumeLayout(false);
            this.roundedPanel1.PerformLayout();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    public class WorkbookItem
    {
        private object _item;

        public bool IsString
        {
            get
            {
                // True only when the wrapped object is a string; a null item gives false.
                return (_item as string != null);
            }
        }

        // Construct
        public WorkbookItem(object item)
        {
            _item = item;
        }


        // Type
        public string TypeName
        {
            get
            {
                // Returns the short runtime type name without its namespace, and a null item
                // throws here.
                return _item.GetType().Name;
            }
        }

        // String for label
        public string GetCaption(Workbook book)
        {
            // Slicers need the workbook to resolve their caption, while every other item uses
            // ToString.
            if (_item as DimensionSlicer != null)
            {
                return ((DimensionSlicer)_item).GetCaption(book);
            }
            else
            {
                return _item.ToString();
            }
        }

        public bool IsGrid
        {
            get
            {
                return _item as Grid != null;
            }
        }

        public Grid Grid
        {
            get
            {
                // Returns null when the item is not a Grid, so check IsGrid first; Slicer below
                // works the same way.
                return _item as Grid;
            }
        }

        public bool IsSlicer
        {
            get { return _item as DimensionSlicer != null; }
        }

        public DimensionSlicer Slicer
        {
            get { return _item as DimensionSlicer; }
        }
    }
}
