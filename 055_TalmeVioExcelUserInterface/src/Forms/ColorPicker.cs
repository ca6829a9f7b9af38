using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The "more colours" dialog: lets the user pick any colour, starting from InitialColor, and
    /// gives it back in SelectedColor.
    /// </summary>
    public class ColorPicker : Form
    {
        private Microsoft.Office.Interop.Excel.Application _application;

        public ColorPicker()
        {
            // The form itself is never seen; it only carries the colour dialog.
            ShowInTaskbar = false;
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(1, 1);
        }

        public ColorPicker(Microsoft.Office.Interop.Excel.Application application) : this()
        {
            Init(application);
        }

        public void Init(Microsoft.Office.Interop.Excel.Application application)
        {
            _application = application;
        }

        public Color InitialColor { get; set; }

        public Color SelectedColor { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            using (ColorDialog dialog = new ColorDialog { Color = InitialColor, FullOpen = true, AnyColor = true })
            {
                DialogResult result = dialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    SelectedColor = dialog.Color;
                }
                DialogResult = result == DialogResult.OK ? DialogResult.OK : DialogResult.Cancel;
            }
        }
    }
}
