/*
 * Lazily enumerates every shape on one worksheet as new Shape wrappers bound to that sheet.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class ShapeCollection : Model.Shapes.IShapeCollection
    {
        private Worksheet _sheet;

        internal ShapeCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        #region IShapeCollection Members

        public IEnumerator<Model.Shapes.IShape> GetEnumerator()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                // Excel's Shapes collection and its Count are fetched again on each step, indices
                // run from 1, and the ExcelSafeLocale scope stays open until enumeration ends.
                for(int i = 1; i <= _sheet.ExcelWorksheet.Shapes.Count; i++)
                {
                    Excel.Shape shape = _sheet.ExcelWorksheet.Shapes.Item(i);
                    yield return new Shape(_sheet, shape);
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
