/*
 * Helpers for table UI: a caption that falls back from the title to the table's address to its
 * Guid, and a button size step chosen from the space available.
 */
using System;
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public static class TableUIHelper
    {
        public static string GetCaption(Table tbl)
        {
            if (!string.IsNullOrEmpty(tbl.Title))
                return tbl.Title;

            if (tbl.Location != null)
                return "Table at " + tbl.Location.GetAddress(true, true, true);

            return "Table " + tbl.Guid.ToString();
        }

        /// <summary>
        /// Returns 0–3: both sides must exceed 48, 32 or 24 plus the 4 px menu width. E.g. 50×60
        /// gives 2, and so does 52×60, since 52 is not above 52.
        /// </summary>
        public static int GetButtonSize(Size sz)
        {
            // width and height of menus
            int width = 4;

            int retSize;

            if (sz.Width > (48 + width) && sz.Height > (48 + width))
            {
                retSize = 3;
            }
            else if (sz.Width > (32 + width) && sz.Height > (32 + width))
            {
                retSize = 2;
            }
            else if (sz.Width > (24 + width) && sz.Height > (24 + width))
            {
                retSize = 1;
            }
            else
            {
                retSize = 0;
            }

            return retSize;
        }
    }
}
