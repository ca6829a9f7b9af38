/*
 * Evaluates a list of tuples against the pivot data and reports one numeric cell per tuple to a
 * QueryReaderHandler. The Where clause becomes per-dimension member filters and a default measure,
 * the data is sliced on the tuples' non-measure hierarchies, and each tuple is resolved into slice
 * keys and a measure index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using NReco.PivotData;
using System.Data;
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    internal class TupleSetExecutor : QueryExecutorBase
    {
        private readonly TupleSetInstruction _instruction;

        public TupleSetExecutor(DataAccessor accessor, Connection conn, TupleSetInstruction instruction)
            :base(accessor, conn)
        {
            this._instruction = instruction;
        }

        internal void ReadAll(QueryReaderHandler handler)
        {
            int measureIdx = 0;

            // One slot per data dimension; a null slot leaves that dimension unfiltered.
            HashSet<object>[] predicates = new HashSet<object>[Data.Dimensions.Length];

            //Step 1: Setup any predicates
            foreach (KeyValuePair<string, HashSet<string>> kv in this._instruction.Where)
            {
                DataAccessor.HierarchyMetadata meta = Metadata.HierarchyMetadata[kv.Key];
                if (kv.Key == "[Measures]")
                {
                    // An empty measure filter uses the default member's index; otherwise the
                    // smallest listed index wins, so measures at 3 and 1 give 1.
                    measureIdx = kv.Value.Count == 0 ? Metadata.MeasureMetadata[meta.DefaultMemberUniqueName].Index :
                        kv.Value.Select(un => (int)_accessor.ObjectFromUniqueNameOrCaption(this._conn, meta, un)).Min();
                }
                else
                {
                    HashSet<object> predicate = new HashSet<object>(
                        kv.Value.Select(un => this._accessor.ObjectFromUniqueNameOrCaption(this._conn, meta, un)));

                    //If we support wild cards */ns then that would be a set containing Key.Empty, so rolling up everything anyway
                    if (!predicate.Contains(Key.Empty))  //Don't create a predicate which would match everything!
                    {
                        predicates[Array.IndexOf(Data.Dimensions, kv.Key)] = predicate;
                    }
                }
            }

            //Setup the dimensions that are used on the columns, ie those not measures
            int measureDimIdx = this._instruction.Hierarchies.IndexOf("[Measures]");
            // Non-measure hierarchies in tuple order; these are the slice's key positions.
            var regular = this._instruction.Hierarchies.ToArray().Where(h => h != "[Measures]").ToArray();
            PivotDataView s = GetSlice(Data, regular, predicates.ToArray(), null, null);

            // Covers every tuple position, including [Measures], so md[i] resolves tuple[i].
            var md = this._instruction.Hierarchies.ToArray().Select(h => Metadata.HierarchyMetadata[h]).ToArray();
            object[] colKeys = new object[regular.Length];

            handler.OnBegin();

            //Step 2: Loop through members
            handler.OnBeforeCells();
            for (int ci = 0; ci < this._instruction.Tuples.Count; ci++)
            {
                double? d = null;
                var tuple = this._instruction.Tuples[ci];

                // A null tuple still yields a null cell, keeping cell indexes aligned with tuple
                // indexes.
                if (tuple != null)
                {
                    int ki = 0;
                    for (int i = 0; i < tuple.Length; i++)
                    {
                        object o = this._accessor.ObjectFromUniqueNameOrCaption(this._conn, md[i], tuple[i]);
                        // measureDimIdx is -1 when the tuples carry no measure, so every position
                        // goes to colKeys and the Where measure applies.
                        if (i == measureDimIdx)
                        {
                            measureIdx = (int)o;
                        }
                        else
                        {
                            colKeys[ki] = o;
                            ki++;
                        }
                    }

                    var a = s[colKeys];

                    // Empty combinations, non-array values and values that do not convert to
                    // double leave the cell null.
                    if (a.Count > 0)
                    {

                        var ai = a.Value as object[];
                        double dr;
                        if (ai != null && TryGetDouble(ai[measureIdx], out dr))
                            d = dr;
                    }
                }
                handler.OnCell(ci, d, null, null);
            }
            handler.OnAfterCells();

            handler.OnEnd();

        }

    }
}
