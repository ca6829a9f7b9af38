/*
 * Works out a grid width and height that fits a given number of areas, then trims trailing rows
 * that would be empty.
 */
using System.Drawing;
using System;

namespace TalmeVio.View
{
    public class LayoutGenerator
    {
        /// <summary>
        /// A null wrap size means automatic wrapping into a near-square. Example: 5 areas
        /// auto-wrapped start at 3x3; since 3 x 2 = 6 still holds them, the grid becomes 3 wide and
        /// 2 high.
        /// </summary>
        public static Size GenerateWrappedSize(int areacount, int? wrapAtSize)
        {
            return GenerateWrappedSize(areacount, wrapAtSize == null, wrapAtSize.GetValueOrDefault());
        }

        public static Size GenerateWrappedSize(int areacount, bool autoWrap, int wrapAtSize)
        {
            if (areacount == 0)
            {
                return new Size(0, 0);
            }

            int iWidth, iHeight;
            if (autoWrap)
            {
                //Find the square root
                iWidth = iHeight = (int)Math.Ceiling(Math.Sqrt(areacount));
            }
            else
            {
                wrapAtSize = Math.Max(wrapAtSize, 1);
                iWidth = Math.Min(wrapAtSize, areacount);
                iHeight = (int)Math.Ceiling((float)areacount / (float)iWidth);
            }

            //Check we haven't too many rows
            while (iWidth * (iHeight - 1) >= areacount)
            {
                iHeight--;
            }
            return new Size(iWidth, iHeight);
        }
    }
}
