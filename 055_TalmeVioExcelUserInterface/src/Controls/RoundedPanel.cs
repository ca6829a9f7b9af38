/*
 * Panel that can paint a one-pixel rounded border and, while the title strip is visible, a title
 * band filled in the title label's back colour with only its top corners rounded. The title label
 * sits inside panelTitle, which SetupPanel adds to this panel's Controls, and the Title…
 * properties pass straight through to that label. Painting is skipped whenever
 * IsExcel2010DrawingForPrinter returns true for the Graphics, and otherwise the border is drawn
 * only when DrawBorder is set.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class RoundedPanel : Panel
    {
        private bool _titleIndented;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Panel panelTitle;

        public bool DrawBorder { get; set; }

        public Color BorderColor { get; set; }
        public Color BorderColorDisabled { get; set; }

        /// <summary>
        /// Setting this applies a 20-pixel left padding, or none, to the title label right away.
        /// </summary>
        public bool TitleIndented
        {
            get
            {
                return _titleIndented;
            }
            set
            {
                _titleIndented = value;

                UpdateTitleIndented();
            }
        }

        /// <summary>
        /// Exposes the inner title label itself, so callers can change any of its properties
        /// directly.
        /// </summary>
        public Label Label
        {
            get
            {
                return lblTitle;
            }
        }

        /// <summary>
        /// panelTitle starts hidden in InitializeComponent, so the title and its painted band
        /// appear only after this is set to true.
        /// </summary>
        public bool TitleVisible
        {
            get { return panelTitle.Visible; }
            set { panelTitle.Visible = value; }
        }

        public string Title
        {
            get { return lblTitle.Text; }
            set { lblTitle.Text = value; }
        }

        public Color TitleBackColor
        {
            get { return lblTitle.BackColor; }
            set { lblTitle.BackColor = value; }
        }

        public Color TitleForeColor
        {
            get { return lblTitle.ForeColor; }
            set { lblTitle.ForeColor = value; }
        }

        public Font TitleFont
        {
            get { return lblTitle.Font; }
            set { lblTitle.Font = value; }
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must come before SetupPanel, which adds the controls it creates. The
        /// title back colour set here replaces the SkyBlue given in InitializeComponent, and
        /// setting TitleIndented to false leaves the title with zero padding.
        /// </summary>
        public RoundedPanel()
        {
            InitializeComponent();
            SetupPanel();

            TitleIndented = false;

            BorderColor = Color.SlateGray;
            BorderColorDisabled = Color.LightGray;

            lblTitle.BackColor = Color.FromArgb(92, 156, 204);
        }
        /// <summary>
        /// Adds the panel to the given designer container as well.
        /// </summary>
        public RoundedPanel(System.ComponentModel.IContainer container) : this()
        {
            container.Add(this);
        }

        /// <summary>
        /// The UserPaint, AllPaintingInWmPaint and DoubleBuffer styles make OnPaint draw into an
        /// off-screen buffer, which cuts flicker when the border is painted.
        /// </summary>
        private void SetupPanel()
        {
            Padding = new System.Windows.Forms.Padding(3);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

            Controls.Add(panelTitle);
            panelTitle.Controls.Add(lblTitle);
        }

        /// <summary>
        /// Sending panelTitle to the back after every added child keeps it last in the z-order, so
        /// it is docked first and stays at the top edge above other top-docked children.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            panelTitle.SendToBack();
            base.OnControlAdded(e);
        }

        /// <summary>
        /// Builds a closed path from lines and quarter arcs of the given radius. It fills the path
        /// with b, or outlines it with p when b is null. With blnTopRoundOnly only the top two
        /// corners are rounded and the bottom edge is straight.
        /// </summary>
        private void DrawRoundRect(Graphics g, Pen p, Brush b, float x, float y, float width, float height, float radius, bool blnTopRoundOnly)
        {
            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            if (blnTopRoundOnly)
            {
                // The band reaches 3 pixels below the given height.
                height += 3;

                gp.AddLine(x + radius, y, x + width - (radius * 2), y);
                gp.AddArc(x + width - (radius * 2), y, radius * 2, radius * 2, 270, 90);
                gp.AddLine(x + width, y + radius, x + width, y + height);
                gp.AddLine(x + width - (radius * 2), y + height, x + radius, y + height);
                gp.AddLine(x, y + height, x, y + radius);
                gp.AddArc(x, y, radius * 2, radius * 2, 180, 90);
            }
            else
            {
                gp.AddLine(x + radius, y, x + width - (radius * 2), y);
                gp.AddArc(x + width - (radius * 2), y, radius * 2, radius * 2, 270, 90);
                gp.AddLine(x + width, y + radius, x + width, y + height - (radius * 2));
                gp.AddArc(x + width - (radius * 2), y + height - (radius * 2), radius * 2, radius * 2, 0, 90);
                gp.AddLine(x + width - (radius * 2), y + height, x + radius, y + height);
                gp.AddArc(x, y + height - (radius * 2), radius * 2, radius * 2, 90, 90);
                gp.AddLine(x, y + height - (radius * 2), x, y + radius);
                gp.AddArc(x, y, radius * 2, radius * 2, 180, 90);
            }
            gp.CloseFigure();

            if (b != null)
            {
                g.FillPath(b, gp);
            }
            else
            {
                g.DrawPath(p, gp);
            }
            gp.Dispose();
        }

        /// <summary>
        /// Invalidates the whole panel on resize because the border path depends on Width and
        /// Height. Without this, only newly exposed areas would be repainted and old border lines
        /// would remain.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            Invalidate();
            base.OnSizeChanged(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (this.IsExcel2010DrawingForPrinter(e.Graphics))
            {
                // Do nothing. This is a 2010 issue where the window is redrwan without explanation, such as while
                // reading a worksheet. In this case, we want to do nothing to prevent flicker.
            }
            else base.OnPaintBackground(e);
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            if (this.IsExcel2010DrawingForPrinter(pe.Graphics))
            {
                // Do nothing. This is a 2010 issue where the window is redrwan without explanation, such as while
                // reading a worksheet. In this case, we want to do nothing to prevent flicker.
            }
            else
            {
                // The title band is filled first and the outline is drawn over it, so the border
                // line shows along the band's rounded top. Both use radius 4 and Width - 1, so the
                // right edge falls inside the client area.
                if (DrawBorder)
                {
                    var borderColor = Enabled ? BorderColor : BorderColorDisabled;

                    if (panelTitle.Visible)
                    {
                        using (SolidBrush br = new SolidBrush(lblTitle.BackColor))
                        {
                            // The band is as tall as the title label, plus the 3 pixels that
                            // DrawRoundRect adds.
                            DrawRoundRect(pe.Graphics, null, br, 0, 0, Width - 1, lblTitle.Height, 4, true);
                        };
                    }

                    using (Pen borderLine = new Pen(borderColor, 1))
                    {
                        DrawRoundRect(pe.Graphics, borderLine, null, 0, 0, Width - 1, Height - 1, 4, false);
                    }
                }

                base.OnPaint(pe);
            }
        }

        /// <summary>
        /// 20 pixels of left padding indent the title text, and zero padding puts it flush left.
        /// </summary>
        private void UpdateTitleIndented()
        {
            if (_titleIndented)
            {
                lblTitle.Padding = new Padding(20, 0, 0, 0);
            }
            else
            {
                lblTitle.Padding = new Padding(0);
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

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.panelTitle = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.BackColor = System.Drawing.Color.SkyBlue;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Margin = new System.Windows.Forms.Padding(0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(100, 17);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "label1";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelTitle
            // 
            this.panelTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTitle.Location = new System.Drawing.Point(0, 0);
            this.panelTitle.Name = "panelTitle";
            this.panelTitle.Size = new System.Drawing.Size(200, 20);
            this.panelTitle.TabIndex = 0;
            this.panelTitle.Visible = false;
            this.ResumeLayout(false);

        }
    }
}
