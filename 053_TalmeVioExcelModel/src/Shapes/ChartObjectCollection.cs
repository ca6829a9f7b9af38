/*
 * Lazily enumerates the embedded charts on one worksheet as new ChartObject wrappers, fetching
 * Excel's ChartObjects collection when enumeration starts.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class ChartObjectCollection : Model.Shapes.IChartObjectCollection
    {
        private Worksheet _sheet;

        internal ChartObjectCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        #region IChartObjectCollection Members

        public IEnumerator<Model.Shapes.IChartObject> GetEnumerator()
        {
            // The scope stays open for the whole iteration and closes when the loop ends or the
            // caller disposes the enumerator.
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                Excel.ChartObjects chartobjs = (Excel.ChartObjects)_sheet.ExcelWorksheet.ChartObjects();
                // Excel collections are 1-based, so i runs from 1 to Count inclusive.
                for(int i = 1; i <= chartobjs.Count; i++)
                {
                    Excel.ChartObject chartobj = (Excel.ChartObject)chartobjs.Item(i);
                    yield return new ChartObject(_sheet, chartobj);
                }
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
