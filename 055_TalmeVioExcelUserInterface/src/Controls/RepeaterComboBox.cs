using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A drop-down wrapper for the repeater combo box that gets populated with repeaters from a workbook.
    /// </summary>
    public class RepeaterComboBox : WorkbookObjectComboBox<Repeater>
    {
        /// <summary>
        /// Retrieves the repeaters on the given worksheet.
        /// </summary>
        /// <param name="sheet">Worksheet to take the repeaters from.</param>
        /// <returns>Collection of items of the specific type.</returns>
        protected override IEnumerable<Repeater> GetWorksheetObjects(TalmeVio.Excel.Model.Worksheet sheet)
        {
            // Repeaters are read from the model view of the sheet.
            return ((TalmeVio.Model.Worksheet)sheet).Repeaters;
        }

        /// <summary>
        /// The selected repeater from this combo box.
        /// </summary>
        public Repeater SelectedRepeater
        {
            get
            {
                return SelectedObject;
            }
            set
            {
                SelectedObject = value;
            }
        }

        /// <summary>
        /// Converts a repeater, with respect to a worksheet, to a string.
        /// </summary>
        protected override string ObjectToString(TalmeVio.Model.Worksheet ws, Repeater obj)
        {
            // The live object is matched to the repeater by Guid to find its top-left cell.
            TalmeVio.ViewModel.Interfaces.IRepeater? r = ((TalmeVio.Excel.Model.Worksheet)ws).GetOleObject<TalmeVio.ViewModel.Interfaces.IRepeater>(r => r.Guid == obj.Guid);

            string cell;
            if (r?.TopLeftCell?.IsValid == true)
            {
                cell = r.TopLeftCell.GetAddress(true, true, true);
            }
            else
            {
                // Without a valid top-left cell, fall back to the sheet name and the repeater's
                // Left and Top, rounded to whole numbers in the workbook's culture, e.g. "Sheet1
                // (120, 45)".
                cell = $"{ws.Name} ({obj.Left.ToString("0", ws.Workbook.CurrentCulture)}, {obj.Top.ToString("0", ws.Workbook.CurrentCulture)})";
            }

            // A user-defined caption wins; otherwise the text reads like "Repeater at Sheet1 (120,
            // 45)".
            return obj.HasUserDefinedCaption ? obj.Caption : "Repeater at " + cell;
        }
    }
}
