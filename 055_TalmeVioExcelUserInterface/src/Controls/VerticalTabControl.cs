/*
 * Tab control with fixed-size tabs on the right, drawn by the code below. The selected tab gets a
 * gray fill and red text; the others use the default background and fore colour. Each tab's text
 * is centred in bold 10 px Arial.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class VerticalTabControl : TabControl
    {
        public VerticalTabControl()
        {
            Alignment = TabAlignment.Right;
            SizeMode = TabSizeMode.Fixed;
            ItemSize = new Size(25, 150);
            // OwnerDrawFixed makes the control call OnDrawItem for each tab instead of drawing the
            // text itself.
            DrawMode = TabDrawMode.OwnerDrawFixed;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var graphics = e.Graphics;
            var page = TabPages[e.Index];
            var rect = GetTabRect(e.Index);

            if (e.State == DrawItemState.Selected)
            {
                graphics.FillRectangle(Brushes.Gray, e.Bounds);
            }
            else
            {
                e.DrawBackground();
            }


            // The brush, font and format are created for each tab drawn and disposed straight
            // after.
            using (var brush = new SolidBrush(e.State == DrawItemState.Selected ? Color.Red : e.ForeColor))
            {
                using (var stringFont = new Font("Arial", 10, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    using (var stringFormat = new StringFormat())
                    {
                        stringFormat.Alignment = StringAlignment.Center;
                        stringFormat.LineAlignment = StringAlignment.Center;

                        graphics.DrawString(page.Text, stringFont, brush, rect, stringFormat);
                    }
                }
            }
        }
    }
}
