/*
 * Enumerates a chart's series lazily, wrapping each Excel series in a new Series on every pass
 * without caching.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class SeriesCollection : IEnumerable<Model.Shapes.ISeries>
    {
        private Excel.SeriesCollection _series;

        internal SeriesCollection(Excel.SeriesCollection series)
        {
            _series = series;
        }

        #region IEnumerable<ISeries> Members

        public IEnumerator<Model.Shapes.ISeries> GetEnumerator()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                // Count is re-read on each step and indices start at 1, as Excel expects; the
                // ExcelSafeLocale scope spans the whole enumeration.
                for(int i = 1; i <= _series.Count; i++)
                {
                    yield return new Series(_series.Item(i));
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
