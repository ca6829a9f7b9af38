using System;
using System.Collections.Generic;

namespace TalmeVio.Excel.Model
{
    using Model = TalmeVio.Model;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Collection of the query tables of a worksheet.
    /// </summary>
    public class QueryTableCollection : Model.QueryTableCollection
    {
        /// <summary>
        /// QueryTables of a worksheet, These may be from Query Tables and QueryTable ListObjects
        /// </summary>
        readonly Excel.QueryTables _excelQueryTableCollection;
        readonly dynamic _listObjectCollection;

        /// <summary>
        /// Cache of QueryTable instances, with key being the hash of the underlying com object
        /// </summary>
        Dictionary<int, QueryTable> _qtCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryTableCollection"/> class.
        /// </summary>
        /// <param name="queryTableCollection">
        /// The query tables collection.
        /// </param>
        /// <param name="listObjectCollection">
        /// The list objects collection.
        /// </param>
        public QueryTableCollection(Excel.QueryTables queryTableCollection, dynamic listObjectCollection)
        {
            _excelQueryTableCollection = queryTableCollection;
            _listObjectCollection = listObjectCollection;
            _qtCache = new Dictionary<int, QueryTable>();
        }

        /// <summary>
        /// Add an item to collection
        /// </summary>
        /// <param name="item"></param>
        public override void Add(Model.QueryTable item)
        {
            // The collection mirrors the worksheet and is read-only; every mutating member throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Remove all items from collection
        /// </summary>
        public override void Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies the list objects to the array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public override void CopyTo(Model.QueryTable[] array, int arrayIndex)
        {
            // CopyTo is not supported either, so callers needing an array must enumerate instead.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets count of query tables
        /// </summary>
        public override int Count
        {
            get
            {
                int count = _excelQueryTableCollection.Count;

                // see if any of the list objects in ListObjects collection also need to be 
                // considered as QueryTables.
                if (_listObjectCollection != null)
                {
                    // A query table found through a list object is counted here and is not part of
                    // the worksheet QueryTables count above, so Count and GetItemAtIndex must use
                    // the same IsQueryTable test to stay in step.
                    for (int i = 1; i <= _listObjectCollection.Count; i++)
                    {
                        if (IsQueryTable(_listObjectCollection[i]))
                        {
                            ++count;
                        }
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Returns the enumerator
        /// </summary>
        /// <returns></returns>
        public override IEnumerator<Model.QueryTable> GetEnumerator()
        {
            // Count is read once up front; each step then calls the indexer, which walks the list
            // objects again, so enumeration costs grow with the number of list objects.
            for (int count = this.Count, i = 0; i < count; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// Inserts item at index position specified
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public override void Insert(int index, Model.QueryTable item)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Removes item at index specified
        /// </summary>
        /// <param name="index"></param>
        public override void RemoveAt(int index)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns the item at index specified
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        /// <exception cref="IndexOutOfRangeException"></exception>
        protected override Model.QueryTable GetItemAtIndex(int index)
        {
            //note: COM collections are 1 based, our implementation is 0 based
            int countExcel = _excelQueryTableCollection.Count;
            // Worksheet query tables always come first, so their 0-based index maps straight to
            // the 1-based COM index.
            if (index < countExcel)
            {
                return GetOrCreateQueryTable(_excelQueryTableCollection[index + 1]);
            }

            // Indexes past the worksheet's own query tables map onto list objects that have a
            // query, in ListObjects order. With 2 query tables and list objects 1 and 3 having
            // queries, index 2 is list object 1 and index 3 is list object 3.
            int itemIndex = index - countExcel;
            if (_listObjectCollection != null)
            {
                int count = 0;
                for (int i = 1; i <= _listObjectCollection.Count; i++)
                {
                    dynamic listObject = _listObjectCollection[i];
                    if (IsQueryTable(listObject))
                    {
                        if (count == itemIndex)
                        {
                            Excel.QueryTable queryTable = (Excel.QueryTable)listObject.QueryTable;
                            return GetOrCreateQueryTable(queryTable);
                        }
                        ++count;
                    }
                }
            }

            // Reached for negative-free indexes past Count, and also when the list object
            // collection is null and the index is beyond the worksheet query tables.
            throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// Create an instance of <see cref="QueryTable"/> if not already present in cache
        /// </summary>
        /// <param name="qt">
        /// The QueryTable instance.
        /// </param>
        /// <returns>
        /// Instance of <see cref="QueryTable"/>
        /// </returns>
        private QueryTable GetOrCreateQueryTable(Excel.QueryTable qt)
        {
            // The cache key is the hash of the COM wrapper, so the same query only reuses its
            // wrapper while that hash stays equal for it; two objects with equal hashes share one
            // wrapper.
            int key = qt.GetHashCode();
            if (!_qtCache.TryGetValue(key, out QueryTable queryTable))
            {
                queryTable = new QueryTable(qt);
                _qtCache.Add(key, queryTable);
            }

            return queryTable;
        }

        private bool IsQueryTable(dynamic listObject)
        {
            try
            {
                // Any failure reading QueryTable, such as a list object with no query behind it,
                // counts as "not a query table" so Count and indexing skip it instead of throwing.
                return listObject.QueryTable != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
