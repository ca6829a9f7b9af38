/*
 * Owner-draws each entry of a non-editable combo box as plain text on a solid background, using
 * system colours. The DrawPlain setter switches DrawMode, and OnDrawItem paints only while
 * DrawPlain is on. The constructor turns DrawPlain on, so custom drawing is the default. Selected
 * entries in the open list get highlight colours, while the edit area and other entries use window
 * colours. When the index is -1, a localized caption is drawn in grey.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class PlainComboBox : ComboBox
    {
        private bool _drawPlain;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [DefaultValue(true)]
        public bool DrawPlain
        {
            get { return _drawPlain; }
            set
            {
                _drawPlain = value;
                // OwnerDrawFixed makes the control raise DrawItem for each item at one fixed
                // height. Normal hands drawing back to the system.
                DrawMode = _drawPlain ? DrawMode.OwnerDrawFixed : DrawMode.Normal;
            }
        }

        public PlainComboBox()
        {
            // DropDownList makes the edit area non-editable, so it is painted through OnDrawItem
            // with the ComboBoxEdit state set.
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawPlain = true;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            base.OnDrawItem(e);

            // Returns after the base call, so DrawItem subscribers still run when plain drawing is
            // off.
            if (!DrawPlain)
                return;

            string text;
            Color back;
            Color fore;

            // Index -1 arrives when there is no current item to paint. That case falls to the else
            // branch and shows the localized caption in GrayText.
            if (e.Index > -1)
            {
                object currentItem = Items[e.Index];
                text = currentItem == null ? "" : currentItem.ToString();
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Near;

                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected
                    && (e.State & DrawItemState.ComboBoxEdit) == 0) // Only hover over items
                {
                    // Item selected
                    back = SystemColors.MenuHighlight;
                    fore = SystemColors.HighlightText;
                }
                else
                {
                    // Not selected
                    back = SystemColors.Window;
                    fore = SystemColors.WindowText;
                }
            }
            else
            {
                text = TextResources.GetString("DimensionSlicerNoneCaption");
                back = SystemColors.Window;
                fore = SystemColors.GrayText;
            }

            // The background is filled across the full item bounds first, so the text draws on top
            // of it. The focus rectangle is drawn last, over both.
            using (SolidBrush backB = new SolidBrush(back))
                e.Graphics.FillRectangle(backB, e.Bounds);

            using (SolidBrush foreB = new SolidBrush(fore))
                e.Graphics.DrawString(text, Font, foreB, e.Bounds.Location);

            e.DrawFocusRectangle();
        }
    }
}
