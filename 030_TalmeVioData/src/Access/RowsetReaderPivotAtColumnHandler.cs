using System;
using System.Collections.Generic;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// The at-column method recognises the column in the rowset at which to pivot. 
    /// It must be able to make a Key Columns rowset in the old method.
    /// </summary>
    public class RowsetReaderPivotAtColumnHandler : RowsetReaderPivotHandler
    {
        int _colIdx;
        string _colName;
        public RowsetReaderPivotAtColumnHandler(RowsetReaderHandler originalHandler, System.Globalization.CultureInfo currentCulture) : base(originalHandler, currentCulture)
        {
            _colIdx = -1;
            _colName = null;
        }

        /// <summary>
        /// Setting either the index or the field name clears the other, so only the most recently
        /// set one is used for matching.
        /// </summary>
        public int PivotAtIndex { get { return _colIdx; } set { _colIdx = value; _colName = null; } }
        public string PivotAtFieldName { get { return _colName; } set { _colName = value; _colIdx = -1; } }

        public int PivotFoundAtIndex { get; private set; }
        List<RowsetColumn> _cols;
        /// <summary>
        /// Headers are only buffered here. The pivot layout cannot be set until every column is
        /// known, so the base handler receives them in OnAfterHeaders.
        /// </summary>
        public override void OnBeforeHeaders()
        {
            _cols = new List<RowsetColumn>();
        }
        public override void OnHeader(RowsetColumn Column)
        {
            _cols.Add(Column);
        }

        public override void OnAfterHeaders()
        {
            // Finds the first column whose index or field name matches. If nothing matches the
            // result is -1, and then every column falls into the value columns and no name column
            // is set.
            PivotFoundAtIndex = _cols.FindIndex(c => (c.Index == _colIdx || c.FieldName == _colName));
            // we've found the pivot on column, or we're telling the system to pivot at a given index
            // make a new set of columns
            List<string> keys = new List<string>();
            string nameCol = null;
            List<string> vals = new List<string>();
            // Columns before the pivot become keys, the pivot itself becomes the name column, and
            // the rest become values. For example, with columns A, B, P, X, Y and a pivot at 2,
            // the keys are A and B, the name column is P, and the values are X and Y.
            for (int i=0; i< _cols.Count; i++)
            {
                if (i<PivotFoundAtIndex)
                {
                    keys.Add(_cols[i].FieldName);
                } 
                else if ( i  == PivotFoundAtIndex)
                {
                    nameCol = _cols[i].FieldName;
                }
                else
                {
                    vals.Add(_cols[i].FieldName);
                }
            }
            KeyColumns = keys.ToArray();
            PivotNameColumn = nameCol;
            PivotValueColumns = vals.ToArray();
            // The key, name and value columns must be set before the base handler is replayed the
            // buffered headers.
            base.OnBeforeHeaders();
            foreach(var c in _cols)
            {
                base.OnHeader(c);
            }
            base.OnAfterHeaders();
        }

        public void UpdatePivotFoundAtIndex(int idx)
        {
            PivotFoundAtIndex = idx;
        }
    }
}
