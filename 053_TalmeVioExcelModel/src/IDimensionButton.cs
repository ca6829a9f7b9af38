using System;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Interface for dimension buttons - that are used to define report structure.
    /// </summary>
    public interface IDimensionButton
    {
        /// <summary>
        /// Event fired if something has made the grid refresh necessary.
        /// </summary>
        event GridDimensionEventHandler GridRefreshRequired;

        /// <summary>
        /// true if this button is actively used to define the report structure.
        /// </summary>
        bool IsUsed { get; set; }

        /// <summary>
        /// Test to see if the values currently in the button are valid for this type.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Update the Grid contents based on the design.
        /// </summary>
        /// <param name="grid">Grid to update</param>
        void UpdateReportObject(Grid grid);

        /// <summary>
        /// Attach the button to a cell.
        /// </summary>
        /// <param name="cell">Cell to attach to</param>
        void SetCell(Range cell);

        /// <summary>
        /// Sizes the label to the size of cell
        /// </summary>
        void SizeLabelToCell();

        /// <summary>
        /// Delete the label from the sheet.
        /// </summary>
        void DeleteLabel();

        /// <summary>
        /// Called once the full grid refresh procedure has completed.
        /// </summary>
        void GridRefreshed();
    }
}
