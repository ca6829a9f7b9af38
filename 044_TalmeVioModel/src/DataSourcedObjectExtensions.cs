/*
 * Extension helpers over trees of IDataSourcedObject, plus a small visitor that collects ranges.
 * CopySettings copies data-source fields from one object to another. AllRecursive and
 * FindRecursive delegate to generic recursive helpers and supply ChildDataSourcedObjects as the
 * way to reach children. GetClientSetsDrivingRanges builds a DataSourcedObjectRangeIterator, which
 * inherits the client-set walk from DataSourcedObjectIterator and overrides its two hooks to
 * gather ranges. FindObjects must run before Ranges is read, because the list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Model.DataModel;

namespace TalmeVio.Model
{
    public static class DataSourcedObjectExtensions
    {
        /// <summary>
        /// Copies only the six data-source settings below; client sets and child objects of dest
        /// are not touched.
        /// </summary>
        public static void CopySettings(IDataSourcedObject src, IDataSourcedObject dest)
        {
            dest.DataSourceType = src.DataSourceType;
            dest.Query = src.Query;
            dest.Report = src.Report;
            dest.DataRange = src.DataRange;
            dest.DataRangeHasHeaders = src.DataRangeHasHeaders;
            dest.DataRangeReadHiddenCells = src.DataRangeReadHiddenCells;
        }

        public static IEnumerable<IDataSourcedObject> AllRecursive(this IEnumerable<IDataSourcedObject> objs)
        {
            return objs.AllRecursive(GetChildren);
        }

        public static IDataSourcedObject FindRecursive(this IEnumerable<IDataSourcedObject> objs, Predicate<IDataSourcedObject> predicate, out IDataSourcedObject parentReport)
        {
            return objs.FindRecursive(predicate, out parentReport, GetChildren);
        }

        public static IDataSourcedObject FindRecursive(this IEnumerable<IDataSourcedObject> objs, Predicate<IDataSourcedObject> predicate)
        {
            return objs.FindRecursive(predicate, GetChildren);
        }

        /// <summary>
        /// Child selector passed to the generic recursive helpers; each object's children are its
        /// ChildDataSourcedObjects.
        /// </summary>
        private static IEnumerable<IDataSourcedObject> GetChildren(IDataSourcedObject lr)
        {
            return lr.ChildDataSourcedObjects;
        }

        /// <summary>
        /// True for a direct Range source, or for a TableQuery whose connection is a linked table.
        /// If a TableQuery's Query is not an ITableQuery, query is null, the ?. chain gives null,
        /// and the comparison is false.
        /// </summary>
        public static bool IsSourcedFromRamge(this IDataSourcedObject obj)
        {
            if (obj.DataSourceType == DataSourceTypes.Range)
                return true;

            if (obj.DataSourceType != DataSourceTypes.TableQuery)
                return false;

            var query = obj.Query as ITableQuery;
            return query?.RelationalConnection?.Type == RelationalConnectionType.TalmeVioLinkedTable;
        }

        public static List<Range> GetClientSetsDrivingRanges(this IDataSourcedObject obj)
        {
            // A fresh iterator per call, so ranges never accumulate across calls.
            DataSourcedObjectRangeIterator rangeFinder = new DataSourcedObjectRangeIterator(obj);
            rangeFinder.FindObjects();
            return rangeFinder.Ranges;
        }
    }

    // Iterator for walking the client sets of an IDataSourcedObject
    public class DataSourcedObjectIterator
    {
        IDataSourcedObject _obj;

        public DataSourcedObjectIterator(IDataSourcedObject obj)
        {
            _obj = obj;
        }

        public void FindObjects()
        {
            // With null or empty ClientSets, neither hook is ever called.
            if (_obj.ClientSets == null || _obj.ClientSets.Count == 0)
                return;

            // Each client set is tested against all four interfaces with no else, so a set that
            // implements several has the variables of each visited.
            foreach (IClientSet oClientSet in _obj.ClientSets)    
            {
                if (oClientSet is ITupleLookupClientSet tupleLookup)
                {
                    // A null Tuple skips the selections, but TuplePosition is still checked below.
                    if (tupleLookup.Tuple != null)
                    {
                        foreach (var selection in tupleLookup.Tuple.Selections)
                        {
                            OnSelectionItem(selection);
                        }
                    }
                    CheckOnVariable(tupleLookup.TuplePosition);
                }

                if (oClientSet is IClientSorting sorting)
                    CheckOnVariable(sorting.Direction);

                if (oClientSet is IClientRanking ranking)
                {
                    CheckOnVariable(ranking.IsTop);
                    CheckOnVariable(ranking.Count);
                }

                if (oClientSet is IClientFilter filter)
                {
                    CheckOnVariable(filter.Operator);
                    CheckOnVariable(filter.Value);
                    CheckOnVariable(filter.Value2);
                }
            }                
        }

        /// <summary>
        /// Filters out nulls so OnVariable overrides never receive one.
        /// </summary>
        void CheckOnVariable(IVariable v)
        {
            if (v != null)
                OnVariable(v);
        }

        /// <summary>
        /// No-op hooks; subclasses override them to act on what the walk finds.
        /// </summary>
        protected virtual void OnSelectionItem(TalmeVio.Data.ReportDefinition.SelectionItem item)
        {
        }


        protected virtual void OnVariable(IVariable v)
        {
        }
    }

    public class DataSourcedObjectRangeIterator : DataSourcedObjectIterator
    {

        /// <summary>
        /// Filled in visit order with no de-duplication; calling FindObjects twice on one instance
        /// appends every range again.
        /// </summary>
        public List<Range> Ranges { get; private set; }

        public DataSourcedObjectRangeIterator(IDataSourcedObject obj) : base(obj)
        { 
            Ranges = new List<Range>();
        }

     
        protected override void OnSelectionItem(TalmeVio.Data.ReportDefinition.SelectionItem item)
        {
            // Only selection items backed by a range whose RangeIsOK is true contribute.
            if (item is RangeSelectionItem range && range.RangeIsOK)
                Ranges.Add(range.Range);
        }

        protected override void OnVariable(IVariable v)
        {
            // Same rule for variables: only range variables with RangeIsOK true add their Range.
            if (v is IRangeVariable range && range.RangeIsOK)
                Ranges.Add(range.Range);
        }
    }

}
