/*
 * Replaces a combo box's drop-down with a 3×3 grid of arrow buttons plus a wide Automatic button
 * below it, so the user picks a horizontal and a vertical alignment together. Each button carries
 * its alignment pair in Tag. A click copies that pair into the two properties, and their setters
 * repaint the grid and rewrite the combo text through UpdateSelectedAlignment. The grid is built
 * in CreateContainedControl, and the repaint walks its buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using static TalmeVio.Model.CellFormat;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class AlignmentComboBox : ContainerComboBox
    {
        /// <summary>
        /// Indexed [row, column], that is [vertical, horizontal], matching the loops that fill it
        /// and the highlight check.
        /// </summary>
        private Button[,] _buttons;

        private Button _autoButton;

        private HorizontalAlignments _horizontalAlignment;
        private VerticalAlignments _verticalAlignment;

        protected override Control CreateContainedControl()
        {
            // Glyphs are in row-major order, top row first, so arrows[i] points toward the cell's
            // alignment.
            string[] arrows = new string[] { "↖", "↑", "↗", "←", "•", "→", "↙", "↓", "↘" };
            List<Button> buttons = new List<Button>();

            _buttons = new Button[3, 3];
            int i = 0;

            for (int v_dir = 0; v_dir < 3; v_dir++)
            {
                for (int h_dir = 0; h_dir < 3; h_dir++)
                {
                    GetAlignments(h_dir, v_dir, out var h, out var v);

                    Button btn = new Button();
                    btn.Size = new Size(30, 30);
                    // Cells are 30 px squares: for h_dir 2 and v_dir 1, i is 5, so the button sits
                    // at (60, 30), shows "→" and is tagged (Right, Center).
                    btn.Location = new Point(h_dir * 30, v_dir * 30);
                    btn.Text = arrows[i];
                    btn.Click += AlignmentButton_Click;
                    btn.Tag = Tuple.Create(h, v);
                    _buttons[v_dir, h_dir] = btn;
                    buttons.Add(btn);
                    i++;
                }
            }

            _autoButton = new Button();
            // Spans the three columns (90 px) beneath the grid, and its caption comes from the
            // Automatic resource string.
            _autoButton.Size = new Size(3 * 30, 30);
            _autoButton.Location = new Point(0, 3 * 30);
            _autoButton.Text = Resources.TextResources.GetString($"{nameof(HorizontalAlignments)}_{HorizontalAlignments.Automatic}");
            _autoButton.Click += AlignmentButton_Click;
            _autoButton.Tag = Tuple.Create(HorizontalAlignments.Automatic, VerticalAlignments.Automatic);
            buttons.Add(_autoButton);

            Panel panel = new Panel();
            panel.Controls.AddRange(buttons.ToArray());
            // Paints the highlight for the current alignment as soon as the buttons exist.
            UpdateSelectedAlignment();
            return panel;
        }

        /// <summary>
        /// Maps a column index to a horizontal alignment and a row index to a vertical one: 0, 1
        /// and 2 give Left/Center/Right and Top/Center/Bottom, and any other value gives Automatic.
        /// </summary>
        private void GetAlignments(int h, int v, out HorizontalAlignments horiz, out VerticalAlignments vert)
        {
            switch (h)
            {
                case 0:
                    horiz = HorizontalAlignments.Left;
                    break;
                case 1:
                    horiz = HorizontalAlignments.Center;
                    break;
                case 2:
                    horiz = HorizontalAlignments.Right;
                    break;
                default:
                    horiz = HorizontalAlignments.Automatic;
                    break;
            }

            switch (v)
            {
                case 0:
                    vert = VerticalAlignments.Top;
                    break;
                case 1:
                    vert = VerticalAlignments.Center;
                    break;
                case 2:
                    vert = VerticalAlignments.Bottom;
                    break;
                default:
                    vert = VerticalAlignments.Automatic;
                    break;
            }
        }

        private void AlignmentButton_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                // Every button created here holds a Tuple of the two alignments in Tag, so the
                // cast matches.
                var tag = (Tuple<HorizontalAlignments, VerticalAlignments>)btn.Tag;
                this.HorizontalAlignment = tag.Item1;
                this.VerticalAlignment = tag.Item2;
            }
            UpdateSelectedAlignment();
            HideDropDown();
        }

        public HorizontalAlignments HorizontalAlignment
        {
            get => _horizontalAlignment;
            set
            {
                _horizontalAlignment = value;
                UpdateSelectedAlignment();
            }
        }

        public VerticalAlignments VerticalAlignment
        {
            get => _verticalAlignment;
            set
            {
                _verticalAlignment = value;
                UpdateSelectedAlignment();
            }
        }

        /// <summary>
        /// Turns the two alignments back into a column h and a row v, leaving -1 for Automatic. It
        /// then highlights the matching cell and rewrites the combo text.
        /// </summary>
        private void UpdateSelectedAlignment()
        {
            int h = -1;
            int v = -1;

            switch (this.HorizontalAlignment)
            {
                case HorizontalAlignments.Left:
                    h = 0;
                    break;
                case HorizontalAlignments.Center:
                    h = 1;
                    break;
                case HorizontalAlignments.Right:
                    h = 2;
                    break;
            }

            switch (this.VerticalAlignment)
            {
                case VerticalAlignments.Top:
                    v = 0;
                    break;
                case VerticalAlignments.Center:
                    v = 1;
                    break;
                case VerticalAlignments.Bottom:
                    v = 2;
                    break;
            }

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    SetupButton(_buttons[i, j], j == h && i == v);
                }
            }

            // The Automatic button is highlighted only when neither value maps to a cell. With a
            // mixed pair such as Left and Automatic, no button is highlighted.
            SetupButton(_autoButton, h == -1 && v == -1);

            // When both are Automatic, the single Automatic caption is shown. Any other pair shows
            // both resource captions joined by " - ", for example the Left and Top texts.
            if (this.HorizontalAlignment == HorizontalAlignments.Automatic  && this.VerticalAlignment == VerticalAlignments.Automatic)
            {
                this.Text = Resources.TextResources.GetString($"{nameof(HorizontalAlignments)}_{HorizontalAlignment}");
            }
            else
            {
                this.Text = $"{Resources.TextResources.GetString($"{nameof(HorizontalAlignments)}_{HorizontalAlignment}")} - {Resources.TextResources.GetString($"{nameof(VerticalAlignments)}_{VerticalAlignment}")}";
            }
        }

        private static void SetupButton(Button btn, bool selected)
        {
            // Selected buttons are navy with white text; the others revert to the system control
            // colours.
            btn.BackColor = selected ? Color.Navy : SystemColors.Control;
            btn.ForeColor = selected ? Color.White : SystemColors.ControlText;
        }
    }
}
