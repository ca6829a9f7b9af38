/*
 * A drop-down list holding one item for each FloatingObjectPlacement value; the Placement property
 * reads the selected value and selects an item through DropDownWrapperItemHelper.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Drop-down list of the ways a floating object is placed on the sheet.
    /// </summary>
    public class PlacementPicker : ComboBox
    {
        public PlacementPicker()
        {
            // DropDownList stops the user from typing; only the listed placements can be chosen.
            DropDownStyle = ComboBoxStyle.DropDownList;
            Items.AddRange(DropDownWrapperItemHelper.CreateEnumItems<FloatingObjectPlacement>());
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public FloatingObjectPlacement Placement
        {
            get => DropDownWrapperItemHelper.GetSelectedValue<FloatingObjectPlacement>(this);
            set => DropDownWrapperItemHelper.SetSelectedItem(this, value);
        }
    }
}
