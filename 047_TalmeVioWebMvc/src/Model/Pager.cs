/*
 * Extends the base pager with a z-order and a bounding rectangle, and OutputCells copies the
 * pager's position and sizes into whichever output cells are linked. PagerCollection builds
 * deserialised pagers as this type and ignores its XmlReader.
 */
using System;
using System.Drawing;
using System.Xml;
using GemBox.Spreadsheet;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public class Pager : TalmeVio.Model.Pager, IFloatingWebObject
    {
        #region IFloatingObject Members

        public int ZIndex { get; set; }

        public RectangleF BoundingRectangle { get; set; }

        #endregion

        /// <summary>
        /// Force the cells, that might not always have been updated, to be updated
        /// </summary>
        public void OutputCells()
        {
            if (HasOutputRange)
            {
                // Page and row indexes are written one-based, so CurrentPage 0 gives 1. When
                // TotalSize is 0, the page index is written as 0 instead.
                OutputCell(PageIndexOutputRange, TotalSize.Value == 0 ? 0 : CurrentPage + 1);
                OutputCell(PageCountOutputRange, PageCount);
                OutputCell(PageSizeOutputRange, PageSize.Value);
                OutputCell(TotalSizeOutputRange, TotalSize.Value);
                OutputCell(RowIndexOutputRange, CurrentIndex + 1);
            }
        }

        private static void OutputCell(TalmeVio.Model.Range cell, double dbl)
        {
            // A single unlinked output range is skipped, and the other ranges are still written.
            if (cell == null)
            {
                return;
            }

            object oldValue = cell.Value;

            // The cell is written only when it doesn't already hold that double. An existing 3.0
            // is left alone for 3, but a string "3" or an empty cell is replaced.
            if (!(oldValue is double) || (double)oldValue != dbl)
            {
                cell.Value = dbl;
            }
        }
    }

    public class PagerCollection : TalmeVio.Model.PagerCollection
    {
        protected override TalmeVio.Model.Pager New(XmlReader reader)
        {
            return new Pager();
        }
    }
}
