/*
 * Keeps a query table's parameters in a private list and refreshes cell-bound parameters from
 * worksheet values. GetReferenceValues reads the source range of each Cell parameter and stores
 * any changed value. When the changed parameter is set to refresh on change, it also marks the
 * owning query table dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    public class QueryTableParameterCollection : TalmeVio.Model.QueryTableParameterCollection
    {
        /// <summary>
        /// The owning table; GetReferenceValues sets its IsDirty flag.
        /// </summary>
        private QueryTable _queryTable;

        private List<TalmeVio.Model.QueryTableParameter> _list = new List<TalmeVio.Model.QueryTableParameter>();

        public QueryTableParameterCollection(QueryTable queryTable)
        {
            this._queryTable = queryTable;
        }

        public void GetReferenceValues(IWorksheet workSheet)
        {
            // The foreach cast throws InvalidCastException if a parameter of another type was
            // added to the list.
            foreach (QueryTableParameter parameter in this)
            {
                if( parameter.Type == QueryTableParameterType.Cell)
                {
                    // "Inputs!B2" splits into sheet "Inputs" and range "B2". A bare "B2" gives one
                    // part and is read from workSheet. An address with two or more '!' also takes
                    // the else branch, using only the text before the first '!'.
                    string[] parts = parameter.SourceRangeAddress.Split( '!' );
                    string sheetName,rangeAddress;
                    object newValue;
                    // The parameter may have only the address, in which case, assume it is on this sheet!
                    if( parts.Length == 2 )
                    {
                        sheetName = parts[0];
                        rangeAddress = parts[1];
                        newValue = workSheet.Workbook.Worksheets[sheetName].Range[rangeAddress].Value;
                    }
                    else
                    {
                        rangeAddress = parts[0];
                        newValue = workSheet.Range[rangeAddress].Value;
                    }

                    // object.Equals compares boxed values, so a cell holding 5.0 equals a stored
                    // 5.0 and nothing changes. A changed value is always stored, but only
                    // parameters with RefreshOnChange mark the table dirty.
                    if( !object.Equals(newValue, parameter.Value))
                    {
                        parameter.Value = newValue;
                        if (parameter.RefreshOnChange)
                            this._queryTable.IsDirty = true;

                    }
                }
            }
        }

        public new TalmeVio.Web.Mvc.Model.QueryTableParameter this[int index]
        {
            get
            {
                // Throws InvalidCastException when the item at that index is not this assembly's
                // parameter type.
                return (TalmeVio.Web.Mvc.Model.QueryTableParameter)base[index];
            }
        }

        public override void Add(TalmeVio.Model.QueryTableParameter item)
        {
            this._list.Add(item);
        }

        public override void Clear()
        {
            this._list.Clear();
        }

        public override void CopyTo(TalmeVio.Model.QueryTableParameter[] array, int arrayIndex)
        {
            this._list.CopyTo(array, arrayIndex);
        }

        public override int Count
        {
            get { return this._list.Count; }
        }

        public override IEnumerator<TalmeVio.Model.QueryTableParameter> GetEnumerator()
        {
            return this._list.GetEnumerator();
        }

        public override void Insert(int index, TalmeVio.Model.QueryTableParameter item)
        {
            this._list.Insert(index, item);
        }

        public override void RemoveAt(int index)
        {
            this._list.RemoveAt(index);
        }

        protected override TalmeVio.Model.QueryTableParameter GetItemAtIndex(int index)
        {
            return this._list[index];
        }
    }
}
