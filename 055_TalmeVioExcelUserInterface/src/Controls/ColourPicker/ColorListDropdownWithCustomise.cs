/*
 * Pairs a ColorListDropdown with a "..." button that opens ColourListEditor on the currently
 * selected colours. Populate should run before the button is used, since it stores the workbook
 * set handed to the editor and fills the list. An accepted edit is written back through
 * colorList.SelectedColors, which reselects a matching palette or appends a custom one. Selection
 * changes in the inner list are re-raised as this control's SelectedIndexChanged, with this
 * control as sender.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using System.Drawing;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;


namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public partial class ColorListDropdownWithCustomise : UserControl
    {
        private WorkbookSet _workbookSet;

        public ColorListDropdownWithCustomise()
        {
            InitializeComponent();
        }

        public void Populate(WorkbookSet workbookSet, List<Color> selectedColors, IEnumerable<ColorPalette> AvailablePalettes)
        {
            _workbookSet = workbookSet;

            colorList.Populate(selectedColors, AvailablePalettes);
        }

        public Color[] SelectedColors
        {
            get { return colorList.SelectedColors; }
        }


        private void btnColourCustomise_Click(object sender, EventArgs e)
        {
            List<Color> colours = new List<Color>();
            // With nothing selected the editor starts from an empty list rather than null.
            if (colorList.SelectedColors != null)
            {
                colours.AddRange(colorList.SelectedColors);
            }
            using (ColourListEditor c = new ColourListEditor(_workbookSet, colours))
            {
                if (c.ShowDialog(this.ParentForm) == DialogResult.OK)
                {
                    colorList.SelectedColors = c.Colours.ToArray();
                }
            }
        }

        private void colorList_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnSelectedIndexChanged();
        }

        public event EventHandler SelectedIndexChanged;
        protected void OnSelectedIndexChanged()
        {
            EventHandler handler = SelectedIndexChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }

        }
    }
}
