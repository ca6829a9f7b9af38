using System;
using System.Drawing;
using System.Linq;

namespace TalmeVio.Model
{
    /// <summary>
    /// Moves IRangeContainers whose ranges lie within the checked range to the same offset within the target range
    /// </summary>
    public class RangeShiftUpdater : IRangeUpdater
    {
        private Range _rangeToCheck;
        private Range _shiftTo;
        private Point _checkOrigin;
        private Point _shiftToOrigin;

        /// <param name="rangeToCheck">Compare referenced ranges to this range</param>
        /// <param name="shiftTo">Update the IRangeContainer Ranges to this range offset from rangeToCheck</param>
        public RangeShiftUpdater(Range rangeToCheck, Range shiftTo)
        {
            _rangeToCheck = rangeToCheck;
            _shiftTo = shiftTo;
            _checkOrigin = _rangeToCheck.Location;
            _shiftToOrigin = _shiftTo.Location;
        }

        /// <summary>
        /// Containers whose range is not OK are left as they are, because reading their areas could
        /// fail.
        /// </summary>
        public void CheckAndUpdateRange(IRangeContainer oRange)
        {
            if (!oRange.RangeIsOK)
            {
                return;
            }

            // Does our rangeToCheck contain the IRangeContainer's range?
            Range intersect = _rangeToCheck.Intersect(oRange.Range);
            // The range is moved only when rangeToCheck covers it fully, meaning the intersection
            // has the same cell count as the range. A range that only partly overlaps is left
            // alone.
            if (intersect != null && intersect.Count == oRange.Range.Count)
            {
                //Create a new range
                Rectangle[] originalRanges = oRange.Range.GetAreas();
                Rectangle[] newRanges = new Rectangle[originalRanges.Length];
                for (int i = 0; i < originalRanges.Length; i++)
                {
                    Rectangle o = originalRanges[i];
                    // Each area keeps its offset from the check origin and its size. For example,
                    // an area at (5,3) with check origin (2,2) and target origin (10,0) moves to
                    // (13,1).
                    newRanges[i] = new Rectangle(o.X - _checkOrigin.X + _shiftToOrigin.X, o.Y - _checkOrigin.Y + _shiftToOrigin.Y, o.Width, o.Height);
                }
                oRange.Range = _shiftTo.Worksheet.Cells[newRanges];
            }
        }
    }
}
