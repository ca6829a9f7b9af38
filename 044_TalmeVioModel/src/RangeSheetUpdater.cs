using System;
using System.Linq;

namespace TalmeVio.Model
{
    /// <summary>
    /// Updates IRangeContainers that reference the source sheet to reference the destination sheet
    /// </summary>
    public class RangeSheetUpdater : IRangeUpdater
    {
        private Worksheet m_oSource;
        private Worksheet m_oDest;

        public RangeSheetUpdater(Worksheet oSource, Worksheet oDest)
        {
            m_oSource = oSource;
            m_oDest = oDest;
        }

        /// <summary>
        /// Only ranges on the source sheet are moved. The same cell areas are then placed on the
        /// destination sheet.
        /// </summary>
        public void CheckAndUpdateRange(IRangeContainer oRange)
        {
            // Move from source to dest.
            if (oRange.Range.Worksheet == m_oSource)
            {
                oRange.Range = m_oDest.Cells[oRange.Range.GetAreas()];
            }
        }
    }
}
