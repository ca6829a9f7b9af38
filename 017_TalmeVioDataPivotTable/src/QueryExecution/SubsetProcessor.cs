/*
 * Keeps a slice of an ordered set of members or tuples: the first Count, a run beginning at Start,
 * or the last Count. Count defaults to 1 and Start to 0, and any other TakeFrom setting returns
 * the set unchanged.
 */
using TalmeVio.Data.ReportDefinition;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    internal class SubsetProcessor : ISetFunctionProcessor
    {
        string[] _hierarchies;
        Subset _subset;

        internal SubsetProcessor(Subset subset)
        {
            _subset = subset;
        }

        public IEnumerable<object> Process(IEnumerable<object> members)
        {
            return ProcessImpl(members);
        }

        public IEnumerable<object[]> Process(IEnumerable<object[]> tuples)
        {
            return ProcessImpl(tuples);
        }

        IEnumerable<T> ProcessImpl<T>(IEnumerable<T> objs)
        {
            switch (_subset.TakeFrom)
            {
                case Subset.TakeFromPlaces.Head:
                    return objs.Take(_subset.Count?.Value ?? 1);

                case Subset.TakeFromPlaces.Middle:
                    IEnumerable<T> res = objs.Skip(_subset.Start?.Value ?? 0);
                    if (_subset.Count != null)
                    {
                        res = res.Take(_subset.Count.Value);
                    }
                    return res;

                case Subset.TakeFromPlaces.Tail:
                    // The items are counted first, so the source is enumerated twice. E.g. 10
                    // items with Count 3 skip 7 and keep the last 3; Count 20 skips 0 and keeps
                    // all 10.
                    return objs.Skip(Math.Max(0, objs.Count() - (_subset.Count?.Value ?? 1)));
                
                default:
                    return objs;
            }
        }
    }
}
