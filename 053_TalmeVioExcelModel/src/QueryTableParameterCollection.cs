/*
 * Presents Excel's Parameters collection as a TalmeVio parameter list that reads the live COM
 * collection on each access. Add, Clear, Insert and RemoveAt throw NotSupportedException; reads go
 * through GetItemAtIndex, which wraps each Excel parameter in a new QueryTableParameter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Excel implementation of TalmeVio.Model.QueryTableParameterCollection base class.
    /// </summary>
    public class QueryTableParameterCollection: TalmeVio.Model.QueryTableParameterCollection
    {
        private readonly Microsoft.Office.Interop.Excel.Parameters _excelParametersCollection;

        public QueryTableParameterCollection(Microsoft.Office.Interop.Excel.Parameters parameters)
        {
            _excelParametersCollection = parameters;
        }

        public override void Add(TalmeVio.Model.QueryTableParameter item)
        {
            throw new NotSupportedException();
        }

        public override void Clear()
        {
            throw new NotSupportedException();
        }

        public override void CopyTo(TalmeVio.Model.QueryTableParameter[] array, int arrayIndex)
        {
            // Count is read from Excel on each pass; an array too short for arrayIndex plus Count
            // throws IndexOutOfRangeException.
            for (var i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        public override int Count
        {
            get { return _excelParametersCollection.Count; }
        }

        public override IEnumerator<TalmeVio.Model.QueryTableParameter> GetEnumerator()
        {
            // Each yield builds a fresh wrapper, so separate enumerations give different objects
            // for the same parameter.
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        public override void Insert(int index, TalmeVio.Model.QueryTableParameter item)
        {
            throw new NotSupportedException();
        }

        public override void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        protected override TalmeVio.Model.QueryTableParameter GetItemAtIndex(int index)
        {
            // Excel collections are one-based, so model index 0 fetches Excel item 1.
            return new QueryTableParameter(_excelParametersCollection[index + 1]);
        }
    }
}
