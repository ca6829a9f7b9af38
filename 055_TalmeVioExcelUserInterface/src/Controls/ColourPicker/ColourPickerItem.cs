/*
 * A small bordered swatch showing one colour, with a sunken 3D border when created as the selected
 * entry. A left mouse button press raises ColorSelected with the swatch as sender, so a listener
 * can read Colour from it; other buttons are ignored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public partial class ColourPickerItem : UserControl
    {
        public Color Colour { get; private set; }

        public ColourPickerItem(Color oColour, bool blnSelected)
        {
            InitializeComponent();

            Colour = oColour;
            this.BackColor = oColour;
            this.BorderStyle = blnSelected ? BorderStyle.Fixed3D : BorderStyle.FixedSingle;
        }

        public event EventHandler ColorSelected;
        protected virtual void OnColorSelected()
        {
            EventHandler handler = ColorSelected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ColourPickerItem_Click(object sender, EventArgs e)
        {
        }

        private void ColourPickerItem_DoubleClick(object sender, EventArgs e)
        {
        }

        private void ColourPickerItem_MouseDown(object sender, MouseEventArgs e)
        {
            // Acts on press rather than click, so the event fires as soon as the button goes down.
            if (e.Button == MouseButtons.Left)
                OnColorSelected();
        }
    }
}
