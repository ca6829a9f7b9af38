/*
 * Dialog that puts small rounded-corner pictures on a chosen worksheet range, one for each ticked
 * corner. The constructor takes the range from Excel's selection, the colours and pen width from
 * that range's fill and top border, and the ticked corners from corner shapes already on the
 * sheet. Each colour or width change redraws the four toggle images with DrawCorner, the same
 * routine that renders the real pictures. On OK, GetCorners finds the range's existing corner
 * shapes, they are deleted, and AddCorner inserts a tagged picture for each ticked corner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using TalmeVio.Excel.Model;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class RoundCorners : BaseForm
    {
        #region Private Constants

        /// <summary>
        /// Selects which quadrant of the ellipse DrawCorner shows and which suffix AddCorner writes
        /// into the shape's alternative text.
        /// </summary>
        private enum CornerPart
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        #endregion

        #region Private Member Variables

        /// <summary>
        /// Used by GetCorners to map a shape's top-left and bottom-right cells back to model
        /// worksheets.
        /// </summary>
        WorkbookSet _wbs;

        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
        private TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB colInner;
        private TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB colOuter;
        private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker rngDest;
        private TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB colBackGround;
        private System.Windows.Forms.NumericUpDown numWidth;
        private System.Windows.Forms.CheckBox chkTopRight;
        private System.Windows.Forms.CheckBox chkTopLeft;
        private System.Windows.Forms.CheckBox chkBottomLeft;
        private System.Windows.Forms.CheckBox chkBottomRight;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private TalmeVio.Excel.UserInterface.Controls.RoundedPanel roundedPanel1;

        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Constructor & Dispose

        public RoundCorners(WorkbookSet wbs)
        {
            InitializeComponent();
            UpdateForm(this);

            _wbs = wbs;
            colInner.Init(wbs);
            colOuter.Init(wbs);
            colBackGround.Init(wbs);
            rngDest.InitExcelRangePicker(wbs);

            // The selection can be a shape or chart rather than cells, in which case the cast
            // gives null and the picker keeps whatever range InitExcelRangePicker gave it.
            Excel.Range sel = wbs.Application.Selection as Excel.Range;
            if (sel != null)
            {
                TalmeVio.Excel.Model.Range rngSel = new TalmeVio.Excel.Model.Range(wbs.GetWorksheet(sel), sel);
                rngDest.SetSelection(rngSel);
            }

            // The starting colours come from the destination range, so a range that is already
            // bordered opens with matching inner and outer colours.
            colInner.Color = rngDest.SelectionRange.BackColor;
            IBorder border = rngDest.SelectionRange.Borders[TalmeVio.Model.Borders.BorderPositions.Top];
            colOuter.Color = border.Color;

            // Maps Excel border weights to pen widths: Thin gives 2, Medium 5 and Thick 8. Any
            // other weight leaves the designer default of 1.
            switch (border.Weight)
            {
                case TalmeVio.Model.Borders.BorderWeights.Thin:
                    numWidth.Value = 2;
                    break;
                case TalmeVio.Model.Borders.BorderWeights.Medium:
                    numWidth.Value = 5;
                    break;
                case TalmeVio.Model.Borders.BorderWeights.Thick:
                    numWidth.Value = 8;
                    break;
                default:
                    break;
            }

            // Select currently checked corners.
            List<Excel.Shape> corners = GetCorners(rngDest.ExcelSelectionRange);

            // With no existing corners, only the top-right toggle is ticked and the remaining
            // corner checks are skipped.
            if (corners.Count == 0)
            {
                // On a new round corner selection, always default to Top Right
                chkTopRight.Checked = true;
                return;
            }

            // Each corner's suffix ticks its toggle, so a range with a TL shape and a BR shape
            // opens with exactly those two ticked.
            foreach (Excel.Shape corner in corners)
            {
                if (corner.AlternativeText.EndsWith("TR"))
                {
                    chkTopRight.Checked = true;
                }

                if (corner.AlternativeText.EndsWith("TL"))
                {
                    chkTopLeft.Checked = true;
                }

                if (corner.AlternativeText.EndsWith("BR"))
                {
                    chkBottomRight.Checked = true;
                }

                if (corner.AlternativeText.EndsWith("BL"))
                {
                    chkBottomLeft.Checked = true;
                }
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

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.colInner = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
            this.colOuter = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
            this.rngDest = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this.colBackGround = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
            this.numWidth = new System.Windows.Forms.NumericUpDown();
            this.chkTopRight = new System.Windows.Forms.CheckBox();
            this.chkTopLeft = new System.Windows.Forms.CheckBox();
            this.chkBottomLeft = new System.Windows.Forms.CheckBox();
            this.chkBottomRight = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.roundedPanel1 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.numWidth)).BeginInit();
            this.roundedPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 248);
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(243, 248);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 100000;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(324, 248);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 100001;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // colInner
            // 
            this.colInner.Color = System.Drawing.Color.Empty;
            this.colInner.DropDownHeight = 159;
            this.colInner.FormattingEnabled = true;
            this.colInner.IntegralHeight = false;
            this.colInner.Location = new System.Drawing.Point(30, 126);
            this.colInner.Name = "colInner";
            this.colInner.Size = new System.Drawing.Size(121, 21);
            this.colInner.TabIndex = 100002;
            this.colInner.ColorChanged += new System.EventHandler(this.colInner_ColorChanged);
            // 
            // colOuter
            // 
            this.colOuter.Color = System.Drawing.Color.Empty;
            this.colOuter.DropDownHeight = 159;
            this.colOuter.FormattingEnabled = true;
            this.colOuter.IntegralHeight = false;
            this.colOuter.Location = new System.Drawing.Point(30, 172);
            this.colOuter.Name = "colOuter";
            this.colOuter.Size = new System.Drawing.Size(121, 21);
            this.colOuter.TabIndex = 100003;
            this.colOuter.ColorChanged += new System.EventHandler(this.colOuter_ColorChanged);
            // 
            // rngDest
            // 
            this.rngDest.AllowResizeableControlSelection = false;
            this.rngDest.Enabled = false;
            this.rngDest.Location = new System.Drawing.Point(30, 35);
            this.rngDest.Name = "rngDest";
            this.rngDest.ShowTextbox = true;
            this.rngDest.Size = new System.Drawing.Size(110, 21);
            this.rngDest.TabIndex = 100004;
            // 
            // colBackGround
            // 
            this.colBackGround.BackColor = System.Drawing.Color.White;
            this.colBackGround.Color = System.Drawing.Color.White;
            this.colBackGround.DropDownHeight = 159;
            this.colBackGround.FormattingEnabled = true;
            this.colBackGround.IntegralHeight = false;
            this.colBackGround.Location = new System.Drawing.Point(30, 218);
            this.colBackGround.Name = "colBackGround";
            this.colBackGround.Size = new System.Drawing.Size(121, 21);
            this.colBackGround.TabIndex = 100006;
            this.colBackGround.ColorChanged += new System.EventHandler(this.colBackGround_ColorChanged);
            // 
            // numWidth
            // 
            this.numWidth.Location = new System.Drawing.Point(30, 81);
            this.numWidth.Maximum = new decimal(new int[] { 20, 0, 0, 0 });
            this.numWidth.Name = "numWidth";
            this.numWidth.Size = new System.Drawing.Size(120, 20);
            this.numWidth.TabIndex = 100007;
            this.numWidth.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.numWidth.ValueChanged += new System.EventHandler(this.numWidth_ValueChanged);
            // 
            // chkTopRight
            // 
            this.chkTopRight.Appearance = System.Windows.Forms.Appearance.Button;
            this.chkTopRight.AutoSize = true;
            this.chkTopRight.Location = new System.Drawing.Point(161, 15);
            this.chkTopRight.Name = "chkTopRight";
            this.chkTopRight.Size = new System.Drawing.Size(6, 6);
            this.chkTopRight.TabIndex = 100008;
            this.chkTopRight.UseVisualStyleBackColor = true;
            // 
            // chkTopLeft
            // 
            this.chkTopLeft.Appearance = System.Windows.Forms.Appearance.Button;
            this.chkTopLeft.AutoSize = true;
            this.chkTopLeft.Location = new System.Drawing.Point(19, 15);
            this.chkTopLeft.Name = "chkTopLeft";
            this.chkTopLeft.Size = new System.Drawing.Size(6, 6);
            this.chkTopLeft.TabIndex = 100009;
            this.chkTopLeft.UseVisualStyleBackColor = true;
            // 
            // chkBottomLeft
            // 
            this.chkBottomLeft.Appearance = System.Windows.Forms.Appearance.Button;
            this.chkBottomLeft.AutoSize = true;
            this.chkBottomLeft.Location = new System.Drawing.Point(19, 75);
            this.chkBottomLeft.Name = "chkBottomLeft";
            this.chkBottomLeft.Size = new System.Drawing.Size(6, 6);
            this.chkBottomLeft.TabIndex = 100010;
            this.chkBottomLeft.UseVisualStyleBackColor = true;
            // 
            // chkBottomRight
            // 
            this.chkBottomRight.Appearance = System.Windows.Forms.Appearance.Button;
            this.chkBottomRight.AutoSize = true;
            this.chkBottomRight.Location = new System.Drawing.Point(161, 75);
            this.chkBottomRight.Name = "chkBottomRight";
            this.chkBottomRight.Size = new System.Drawing.Size(6, 6);
            this.chkBottomRight.TabIndex = 100011;
            this.chkBottomRight.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 13);
            this.label1.TabIndex = 100012;
            this.label1.Text = "roundDest";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(30, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 13);
            this.label2.TabIndex = 100013;
            this.label2.Text = "roundThickness";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(30, 107);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(58, 13);
            this.label3.TabIndex = 100014;
            this.label3.Text = "roundInner";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(30, 153);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(60, 13);
            this.label4.TabIndex = 100015;
            this.label4.Text = "roundOuter";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(30, 199);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(59, 13);
            this.label5.TabIndex = 100016;
            this.label5.Text = "roundBack";
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.BackColor = System.Drawing.Color.White;
            this.roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel1.Controls.Add(this.chkTopLeft);
            this.roundedPanel1.Controls.Add(this.chkTopRight);
            this.roundedPanel1.Controls.Add(this.chkBottomLeft);
            this.roundedPanel1.Controls.Add(this.chkBottomRight);
            this.roundedPanel1.DrawBorder = true;
            this.roundedPanel1.Location = new System.Drawing.Point(169, 72);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel1.Size = new System.Drawing.Size(218, 121);
            this.roundedPanel1.TabIndex = 100017;
            // 
            // RoundCorners
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(408, 275);
            this.Controls.Add(this.roundedPanel1);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numWidth);
            this.Controls.Add(this.colBackGround);
            this.Controls.Add(this.rngDest);
            this.Controls.Add(this.colOuter);
            this.Controls.Add(this.colInner);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butOK);
            this.Name = "RoundCorners";
            this.Text = "RoundCorners";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.colInner, 0);
            this.Controls.SetChildIndex(this.colOuter, 0);
            this.Controls.SetChildIndex(this.rngDest, 0);
            this.Controls.SetChildIndex(this.colBackGround, 0);
            this.Controls.SetChildIndex(this.numWidth, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.label4, 0);
            this.Controls.SetChildIndex(this.label5, 0);
            this.Controls.SetChildIndex(this.roundedPanel1, 0);
            ((System.ComponentModel.ISupportInitialize)(this.numWidth)).EndInit();
            this.roundedPanel1.ResumeLayout(false);
            this.roundedPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Draws one corner as a quarter of an ellipse twice the bitmap's size, placed so that only
        /// the wanted quadrant falls inside the bitmap.
        /// </summary>
        private void DrawCorner(Graphics g, CornerPart part, int width, int height)
        {

            // Smoothing is off, so the edges are drawn hard against the background colour.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                switch (part)
                {
                    case CornerPart.TopRight:
                        // The ellipse is offset by half the pen width so the stroke stays inside
                        // the bitmap. Example: with a width of 5, numWidth.Value / 2 is 2.5 and
                        // truncates to 2; for a 32x32 bitmap, TopRight gives an ellipse at (-34,
                        // 2) sized 64x64, centred at (-2, 34), so the top-right arc of the ellipse
                        // curves through the image.
                        path.AddEllipse(0 - width - (int)(numWidth.Value / 2), (int)(numWidth.Value / 2), width * 2, height * 2);
                        break;
                    case CornerPart.BottomRight:
                        path.AddEllipse(0 - width - (int)(numWidth.Value / 2), 0 - height - (int)(numWidth.Value / 2), width * 2, height * 2);
                        break;
                    case CornerPart.TopLeft:
                        path.AddEllipse((int)(numWidth.Value / 2), (int)(numWidth.Value / 2), width * 2, height * 2);
                        break;
                    case CornerPart.BottomLeft:
                        path.AddEllipse((int)(numWidth.Value / 2), 0 - height - (int)(numWidth.Value / 2), width * 2, height * 2);
                        break;
                    default:
                        break;
                }

                // The background is cleared first, then the ellipse's interior is filled with the
                // inner colour, and its outline is stroked last with the outer colour so the
                // stroke sits on top of the fill.
                path.CloseFigure();

                g.Clear(colBackGround.Color);

                using (Brush br = new SolidBrush(colInner.Color))
                {
                    g.FillPath(br, path);
                }

                // The pen is as wide as the numeric value, with a range of 0 to 20 set in the
                // designer.
                using (Pen pen = new Pen(colOuter.Color, (float)numWidth.Value))
                {
                    g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns; the Graphics object is released before it is
        /// returned.
        /// </summary>
        private Bitmap GetPreviewBitmap(int width, int height, CornerPart part)
        {
            Bitmap bmp = new Bitmap(width, height);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                DrawCorner(g, part, width, height);
            }

            return bmp;
        }

        /// <summary>
        /// Redraws all four toggle images at 32x32 from the current colours and width.
        /// </summary>
        public void UpdatePreview()
        {
            chkTopRight.Image = GetPreviewBitmap(32, 32, CornerPart.TopRight);
            chkTopLeft.Image = GetPreviewBitmap(32, 32, CornerPart.TopLeft);
            chkBottomLeft.Image = GetPreviewBitmap(32, 32, CornerPart.BottomLeft);
            chkBottomRight.Image = GetPreviewBitmap(32, 32, CornerPart.BottomRight);
        }

        #endregion

        #region Events

        /// <summary>
        /// Each of the four handlers below redraws the preview, so the toggles always reflect the
        /// current colour and width settings.
        /// </summary>
        private void colOuter_ColorChanged(object sender, System.EventArgs e)
        {
            UpdatePreview();
        }

        private void colInner_ColorChanged(object sender, System.EventArgs e)
        {
            UpdatePreview();
        }

        private void numWidth_ValueChanged(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        private void colBackGround_ColorChanged(object sender, System.EventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Renders a corner to a temporary PNG, inserts it as a picture on the range's sheet,
        /// positions and shrinks it to 8x8 points at the chosen corner, and tags it with the corner
        /// suffix.
        /// </summary>
        private void AddCorner(TalmeVio.Excel.Model.Range dest, RoundCorners.CornerPart corner)
        {
            // The GDI object is not a 3x3 aspect ratio, but it gets resized by MS Excel, and at the small
            // resolution, it looks fine anyway
            Bitmap bmp = new Bitmap(32, 32);
            // Excel's AddPicture takes a file path, so the image goes through a temporary .png
            // file that is deleted after insertion.
            string path = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".png");

            using (Graphics g = Graphics.FromImage(bmp))
            {
                DrawCorner(g, corner, bmp.Width, bmp.Height);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);

                TalmeVio.Excel.Model.Worksheet ws = dest.Worksheet;

                // Positions are in points, taken from the range's top-left corner; each case below
                // shifts them to its own corner.
                float y = (float)(double)dest.ExcelRange.Top;
                float x = (float)(double)dest.ExcelRange.Left;
                int width = 8;
                int height = 8;

                // The AlternativeText on the shape is how we work our the existing corners later on.
                string alt = "TL";

                switch (corner)
                {
                    case CornerPart.TopLeft:
                        // For borders thicker than 2, the picture moves one point up and left so
                        // it covers the thicker border line.
                        if (numWidth.Value > 2)
                        {
                            y--;
                            x--;

                        }
                        break;
                    case CornerPart.TopRight:
                        // Example: for a range 100 points wide and a width of 8 (more than 6), x
                        // moves by 100 - 8 + 1.5 = 93.5, so the 8-point picture ends 1.5 points
                        // past the range's right edge. A width of 6 or less gives 0.5.
                        x += (float)((double)dest.ExcelRange.Width - width + (numWidth.Value > 6 ? 1.5 : 0.5)); // If we do not offset this, it will overlap each corner,
                        // that should probably be adjusted based on border thickness.
                        if (numWidth.Value > 2)
                        {
                            y--;
                        }
                        alt = "TR";
                        break;
                    case CornerPart.BottomRight:
                        // The same horizontal shift as TopRight, plus a matching vertical shift to
                        // the bottom edge.
                        x += (float)((double)dest.ExcelRange.Width - width + (numWidth.Value > 6 ? 1.5 : 0.5));
                        y += (float)((double)dest.ExcelRange.Height - height + (numWidth.Value > 6 ? 1.5 : 0.5));
                        alt = "BR";
                        break;
                    case CornerPart.BottomLeft:
                        y += (float)((double)dest.ExcelRange.Height - height + (numWidth.Value > 6 ? 1.5 : 0.5));
                        alt = "BL";
                        if (numWidth.Value > 2)
                        {
                            x--;
                        }
                        break;
                    default:
                        break;
                }

                // Inserted at the bitmap's 32x32 size, not linked to the file but saved with the
                // workbook, which is why the temporary file can be deleted afterwards.
                Excel.Shape newCorner = ((Excel._Worksheet)ws.ExcelWorksheet).Shapes.AddPicture(path, Microsoft.Office.Core.MsoTriState.msoFalse,
                                                             Microsoft.Office.Core.MsoTriState.msoTrue,
                                                             x,
                                                             y,
                                                             bmp.Width, bmp.Height);

                // xlMove makes the picture move with its cells without being resized.
                newCorner.Placement = Excel.XlPlacement.xlMove;
                // GetCorners and the constructor find corners by this prefix and by the final two
                // letters, so both parts must stay in this form.
                newCorner.AlternativeText = "@XL3CORNER" + alt;
                // The prefix and suffix are added around the name Excel assigned, which keeps the
                // name unique for each shape.
                newCorner.Name = "@XL3CORNER" + newCorner.Name + alt;
                // Shrunk to 8x8 points after insertion; the 32x32 source is scaled down by Excel.
                newCorner.Width = width;
                newCorner.Height = height;
                newCorner.Line.Style = Microsoft.Office.Core.MsoLineStyle.msoLineThinThin;
                // The picture's outline is hidden, so only the drawn corner shows.
                newCorner.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            }

            System.IO.File.Delete(path);
        }

        /// <summary>
        /// Returns the tagged shapes on the range's sheet whose inner corner cell (the corner that
        /// faces into the range) lies in any area of the range. This includes ranges with several areas.
        /// </summary>
        private List<Excel.Shape> GetCorners(Model.Range excelRange)
        {
            // Scans every shape on the range's sheet; shapes whose alternative text lacks the
            // prefix are ignored.
            List<Excel.Shape> foundCorners = new List<Excel.Shape>();

            foreach (Excel.Shape curShape in excelRange.Worksheet.ExcelWorksheet.Shapes)
            {
                if (curShape.AlternativeText.StartsWith("@XL3CORNER"))
                {
                    Model.Range shpCell = new Model.Range(_wbs.GetWorksheet(curShape.TopLeftCell), curShape.TopLeftCell);
                    Model.Range shpEndCell = new Model.Range(_wbs.GetWorksheet(curShape.BottomRightCell), curShape.BottomRightCell);
                    // AddCorner lets a corner stick out of the range on its outer sides, so the cell under
                    // its inner corner is tested: bottom-right for TL, bottom-left for TR, top-left for BR,
                    // top-right for BL.
                    bool left = curShape.AlternativeText.EndsWith("TL") || curShape.AlternativeText.EndsWith("BL");
                    bool top = curShape.AlternativeText.EndsWith("TL") || curShape.AlternativeText.EndsWith("TR");
                    System.Drawing.Point innerCell = new System.Drawing.Point(left ? shpEndCell.Location.X : shpCell.Location.X,
                                                                              top ? shpEndCell.Location.Y : shpCell.Location.Y);
                    // A shape is kept if any area of the range contains its inner cell, so a
                    // corner belonging to a neighbouring range is left alone.
                    if (excelRange.GetAreas().Count(rect => rect.Contains(innerCell)) > 0)
                    {
                        foundCorners.Add(curShape);
                    }
                }
            }

            return foundCorners;
        }
        #endregion

        #region Base Class Overrides
        protected override string HelpUrl => "https://help.example/add-round-corners";

        /// <summary>
        /// The OK button's preset DialogResult closes the dialog after this handler runs.
        /// </summary>
        private void butOK_Click(object sender, System.EventArgs e)
        {
            // All the Excel calls for deleting and adding shapes run inside this locale scope,
            // which is disposed when the block ends.
            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {

                // Draw the images.
                TalmeVio.Excel.Model.Range excelRange = rngDest.ExcelSelectionRange;
                // The range's existing corners are deleted before new ones are added, so running
                // the dialog again replaces the corners instead of stacking duplicates, and
                // unticking a corner removes it.
                List<Excel.Shape> corners = GetCorners(excelRange);

                // Delete existing corners
                corners.ForEach(corner => corner.Delete());

                // Corners are added in the order TR, TL, BR, BL; each one is an independent shape,
                // so the order only affects which shape lies on top.
                if (chkTopRight.Checked)
                {
                    AddCorner(excelRange, CornerPart.TopRight);
                }

                if (chkTopLeft.Checked)
                {
                    AddCorner(excelRange, CornerPart.TopLeft);
                }

                if (chkBottomRight.Checked)
                {
                    AddCorner(excelRange, CornerPart.BottomRight);
                }

                if (chkBottomLeft.Checked)
                {
                    AddCorner(excelRange, CornerPart.BottomLeft);
                }
            }
        }


        #endregion

    }
}
