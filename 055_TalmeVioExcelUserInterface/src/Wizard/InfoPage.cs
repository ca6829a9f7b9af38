/*
 * Two wizard layout controls built entirely in code. InfoPage docks a picture at the left, a title
 * at the top, a check box at the bottom and text in the rest, and turns the check box's changes
 * into two separate events. Header docks a picture at the right, a title at the top and a
 * description in the rest.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Wizard
{
    /// <summary>
    /// Welcome / completion page: an image on the left, a title and a text, and a "do not show
    /// again" check box.
    /// </summary>
    public class InfoPage : UserControl
    {
        private readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Left, Width = 164, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 60, Font = new Font("Tahoma", 12F, FontStyle.Bold) };
        private readonly Label _text = new Label { Dock = DockStyle.Fill };
        private readonly CheckBox _doNotShowAgain = new CheckBox { Dock = DockStyle.Bottom, Text = "Do not show this page again" };

        public InfoPage()
        {
            // The new checked state picks which event is raised, so a handler hears one direction
            // only; the sender is the page rather than the check box, and an event with no
            // handlers is skipped.
            _doNotShowAgain.CheckedChanged += (s, e) =>
                (_doNotShowAgain.Checked ? DoNotShowAgainChecked : DoNotShowAgainUnchecked)?.Invoke(this, EventArgs.Empty);
            // Docking is laid out from the last control in this array to the first: the picture
            // takes the full-height left strip, then the title, then the check box, and the Fill
            // text gets what remains.
            Controls.AddRange(new Control[] { _text, _doNotShowAgain, _title, _picture });
        }

        public Image Image { get => _picture.Image; set => _picture.Image = value; }
        public string PageTitle { get => _title.Text; set => _title.Text = value; }
        public string PageText { get => _text.Text; set => _text.Text = value; }

        public event EventHandler DoNotShowAgainChecked;
        public event EventHandler DoNotShowAgainUnchecked;
    }

    /// <summary>
    /// Band across the top of a wizard form: a bold title, a description and an image on the right.
    /// </summary>
    public class Header : UserControl
    {
        private readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Right, Width = 64, SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Tahoma", 8.25F, FontStyle.Bold) };
        private readonly Label _description = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0) };

        public Header()
        {
            // As in InfoPage, the picture docks first and takes the full height at the right, the
            // title spans only the remaining width, and the description fills the rest.
            Controls.AddRange(new Control[] { _description, _title, _picture });
        }

        public string Title { get => _title.Text; set => _title.Text = value; }
        public string Description { get => _description.Text; set => _description.Text = value; }
        public Image Image { get => _picture.Image; set => _picture.Image = value; }
    }
}
