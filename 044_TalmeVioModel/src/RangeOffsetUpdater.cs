using System;
using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>
    /// Offsets IRangeContainers that are on the specified sheet by the specified size.
    /// </summary>
    public class RangeOffsetUpdater : IRangeUpdater
    {
        private string _sheetName;
        private Size _sz;

        /// <param name="sheetName">Only ranges on the sheet with this name are offset</param>
        /// <param name="sz">Offset the IRangeContainer Ranges by this size</param>
        public RangeOffsetUpdater (string sheetName, Size sz)
        {
            _sheetName = sheetName;
            _sz = sz;
        }

        /// <summary>
        /// Containers whose range is not OK are skipped before the worksheet is read.
        /// </summary>
        public void CheckAndUpdateRange(IRangeContainer oRange)
        {
            if (!oRange.RangeIsOK)
            {
                return;
            }

            // Is the range on our sheet?
            if (oRange.Range.Worksheet.Name == _sheetName)
            {
                //Create a new range
                Rectangle[] originalRanges = oRange.Range.GetAreas();
                Rectangle[] newRanges = new Rectangle[originalRanges.Length];
                for (int i = 0; i < originalRanges.Length; i++)
                {
                    Rectangle o = originalRanges[i];
                    // Each area moves by sz, and its size stays the same. For example, (4,7) with
                    // sz (2,-3) becomes (6,4). Negative sizes shift left or up.
                    newRanges[i] = new Rectangle(o.X + _sz.Width, o.Y + _sz.Height, o.Width, o.Height);
                }
                oRange.Range = oRange.Range.Worksheet.Cells[newRanges];
            }
        }
    }
}
