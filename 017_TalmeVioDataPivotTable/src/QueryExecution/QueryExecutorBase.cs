/*
 * Slices a pivot data cube down to requested dimensions and member sets, and wraps the result in a
 * PivotDataView together with fixed WHERE members and a cellset. The constructor loads data and
 * metadata through the DataAccessor for the connection. GetSlice normalises the member sets first,
 * then reuses a cached slice when an equal dimension list and equal sets were requested before.
 * PivotDataCacheKey supplies the hashing and equality for that cache.
 */
using System;

using System.Linq;
using TalmeVio;
using TalmeVio.Collections;
using System.Globalization;
using System.Collections.Generic;
using NReco.PivotData;
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.PivotTable.QueryExecution;
namespace TalmeVio.Data.PivotTable.QueryExecution
{
    /// <summary>
    /// The main execution phase - where we slice and dice the data prior to calling the report writer.
    /// </summary>
    internal class QueryExecutorBase
    {
        protected DataAccessor _accessor;
        protected Connection _conn;
        protected DataAccessor.PivotInfo _pivotInfo;
        /// <summary>
        /// Holds one sliced PivotData per distinct key for the life of this executor; entries are
        /// only ever added.
        /// </summary>
        Dictionary<PivotDataCacheKey, PivotData> _dataCache;

        protected virtual NReco.PivotData.PivotData Data { get { return _pivotInfo.Data; } }
        protected DataAccessor.PivotMetadata Metadata { get { return _pivotInfo.Metadata; } }

        protected bool _lazyTotals = true;

        internal QueryExecutorBase(DataAccessor accessor, Connection conn)
        {
            this._accessor = accessor;
            this._conn = conn;
            this._pivotInfo = _accessor.GetPivotInfo(_conn);

            _dataCache = new Dictionary<PivotDataCacheKey, PivotData>();
        }

        /// <summary>
        /// Any IConvertible is converted using invariant culture; a string is parsed, so
        /// non-numeric text throws instead of returning false.
        /// </summary>
        internal static bool TryGetDouble(object o, out double dbl)
        {
            var ic = o as IConvertible;
            if (ic != null)
            {
                dbl = ic.ToDouble(CultureInfo.InvariantCulture);
                return true;
            }
            dbl = 0;
            return false;
        }

        /// <summary>
        /// A member set that is null, empty or contains Key.Empty means no restriction on that
        /// dimension. For example, [{a,b}, {}, null] becomes [{a,b}, null, null], which still
        /// triggers a custom slice.
        /// </summary>
        protected PivotDataView GetSlice(PivotData srcdata, string[] dimensions, HashSet<object>[] slice, object[] where, CellsetDefinition cellset)
        {
            // Step 1: prepare and clean slice
            HashSet<object>[] cleanedSlice = new HashSet<object>[slice.Length];
            for (int i = 0; i < slice.Length; ++i)
            {
                HashSet<object> temp = slice[i];
                cleanedSlice[i] = temp == null || temp.Count == 0 || temp.Contains(Key.Empty) ? null : temp;
            }
            bool useCustomSlice = cleanedSlice != null && cleanedSlice.Any(s => s != null);

            // Calc or reuse sliced pivotdata
            PivotDataCacheKey pdckey = new PivotDataCacheKey(dimensions, cleanedSlice);
            PivotData data;
            if (!_dataCache.TryGetValue(pdckey, out data))
            {
                data = useCustomSlice ?
                    srcdata.Slice(dimensions, _lazyTotals, (t, a) => CheckMatch(t, a, cleanedSlice)) :
                    srcdata.Slice(dimensions, _lazyTotals);
                _dataCache.Add(pdckey, data);
            }

            // Without a WHERE, every dimension gets Key.Empty, one entry per sliced dimension.
            if (where == null)
                where = Enumerable.Repeat<object>(Key.Empty, dimensions.Length).ToArray();

            return new PivotDataView(data, where, cellset);
        }

        /// <summary>
        /// Slot dim of the tuple is tested against slice[dim]; a null set accepts any member.
        /// </summary>
        bool CheckMatch(object[] tuple, IAggregator agg, HashSet<object>[] slice)
        {
            for (int dim = 0; dim < tuple.Length; ++dim)
                if (slice[dim] != null && !slice[dim].Contains(tuple[dim]))
                    return false;
            return true;
        }

        /// <summary>
        /// Cache key compared by dimension list and by set contents rather than by set identity.
        /// </summary>
        class PivotDataCacheKey : IEquatable<PivotDataCacheKey>
        {
            int _hash;
            string[] _dimensions;
            HashSet<object>[] _slice;
            internal PivotDataCacheKey(string[] dimensions, HashSet<object>[] slice)
            {
                _dimensions = dimensions;
                _slice = slice;

                _hash = 17;
                for (int i = 0; i < dimensions.Length; ++i)
                    _hash = _hash * 29 + dimensions[i].GetHashCode();
                for (int i = 0; i < slice.Length; ++i)
                    if (slice[i] != null)
                    {
                        int dimHash = 0;
                        // XOR makes the per-set hash independent of enumeration order, which
                        // matches the order-free SetEquals below.
                        foreach (object o in slice[i])
                            dimHash ^= o.GetHashCode();
                        // For i = 0 this term is always 1, whatever the members are, so keys that
                        // differ only in the first set hash alike and are told apart by Equals.
                        _hash = _hash * 29 + (dimHash * i + 1);
                    }
            }

            public override int GetHashCode()
            {
                return _hash;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as PivotDataCacheKey);
            }

            public bool Equals(PivotDataCacheKey other)
            {
                if (other == null)
                    return false;

                if (!IList.Equals(_dimensions, other._dimensions))
                    return false;

                if ((_slice == null) != (other._slice == null))
                    return false;

                if (_slice != null)
                {
                    if (_slice.Length != other._slice.Length)
                        return false;
                    for (int i = 0; i < _slice.Length; ++i)
                    {
                        if ((_slice[i] == null) != (other._slice[i] == null))
                            return false;
                        if (_slice[i] != null && !_slice[i].SetEquals(other._slice[i]))
                            return false;
                    }
                }

                return true;
            }
        }
    }
}
