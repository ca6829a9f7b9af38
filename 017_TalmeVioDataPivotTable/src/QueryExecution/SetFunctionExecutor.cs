/*
 * Looks up one aggregate value per member or tuple in a pivot data view and pairs it with its key,
 * in input order, for value-based set functions. Subclasses decide what to read from each
 * aggregator. SetCountFunctionExecutor reads its count, and SetValueFunctionExecutor reads one
 * measure from a multi-measure value array.
 */
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.ReportDefinition;
using NReco.PivotData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    internal abstract class SetFunctionExecutor<TValue>
    {
        PivotDataView _pdv;

        protected abstract bool TryGetValue(IAggregator agg, out TValue value);

        internal SetFunctionExecutor(PivotDataView pdv)
        {
            _pdv = pdv;
        }

        internal CellValue<object, TValue>[] Execute(string Hierarchy, IEnumerable<object> Members)
        {
            var list = Members as List<object> ?? Members.ToList();
            // Hierarchy must be one of the data's dimensions. The slice sets only that position,
            // leaves the others null, and reuses the same array for every member.
            int pos = Array.IndexOf(_pdv._pd.Dimensions, Hierarchy);
            var slice = new object[_pdv._pd.Dimensions.Length];
            var res = new CellValue<object, TValue>[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                var val = list[i];
                slice[pos] = val;

                TValue value;
                // Every member gets an entry, with the default value when none was found.
                TryGetValue(_pdv[slice], out value);
                res[i] = new CellValue<object, TValue>(val, value);
            }
           
            return res;
        }

        internal CellValue<object[], TValue>[] Execute(string[] Hierarchies, IEnumerable<object[]> Tuples)
        {
            var list = Tuples as List<object[]> ?? Tuples.ToList();
            var indexMap = new int[Hierarchies.Length];
            // indexMap takes each tuple position to its dimension index. E.g. dimensions [Region,
            // Year, Product] and Hierarchies [Product, Region] give [2, 0], so tuple [Bikes, West]
            // becomes slice [West, null, Bikes].
            for (int i = 0; i < Hierarchies.Length; i++)
                indexMap[i] = Array.IndexOf(_pdv._pd.Dimensions, Hierarchies[i]);
            var slice = new object[_pdv._pd.Dimensions.Length];

            var res = new CellValue<object[], TValue>[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                var val = list[i];
                for (int j = 0; j < val.Length; j++)
                    slice[indexMap[j]] = val[j];

                TValue value;
                // As in the member overload, every tuple gets an entry, with the default value
                // when none was found.
                TryGetValue(_pdv[slice], out value);
                res[i] = new CellValue<object[], TValue>(val, value);
            }

            return res;
        }
    }

    internal class SetCountFunctionExecutor : SetFunctionExecutor<int>
    {
        public SetCountFunctionExecutor(PivotDataView pdv) : base(pdv) { }

        protected override bool TryGetValue(IAggregator agg, out int value)
        {
            // The count is reported even when it is zero; only the return value says whether
            // anything was counted.
            value = (int)agg.Count;
            return value > 0;
        }
    }

    internal class SetValueFunctionExecutor : SetFunctionExecutor<double?>
    {
        int _measureIndex;

        public SetValueFunctionExecutor(PivotDataView pdv, int measureIndex) : base(pdv) 
        { 
            _measureIndex = measureIndex;
        }

        protected override bool TryGetValue(IAggregator agg, out double? value)
        {
            object[] obs;
            // The aggregator value is expected to be an object array with one entry per measure.
            // Anything else, or an entry TryGetDouble can't convert, yields null.
            if ((obs = agg.Value as object[]) != null)
            {
                double val;
                if (QueryExecutorBase.TryGetDouble(obs[_measureIndex], out val))
                {
                    value = val;
                    return true;
                }
            }
            value = default(double?);
            return false;
        }
    }
}
