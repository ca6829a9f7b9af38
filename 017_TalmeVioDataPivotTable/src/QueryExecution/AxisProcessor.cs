/*
 * Defines the shapes that describe a cellset: axes, their dimensions and their tuples. It also
 * builds axis tuples by crossjoining an outer tuple set with inner members, filters members or
 * tuples by their values, and prunes axis positions whose cells are all empty. CrossjoinFunction
 * and CrossjoinAndGenerateFunction produce tuples lazily, one member appended per outer tuple.
 * FilterProcessor and NonEmptyProcessor keep only the keys whose values pass a test.
 * NonEmptyCellset works on a CellsetDefinition and a PivotDataView: it probes every cell crossing
 * a given axis position and then rewrites that axis's Tuples list in place.
 */
using System;
using System.Collections.Generic;
using TalmeVio;
using NReco.PivotData;
using System.Linq;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    /// <summary>
    /// Context handed to GetInnerMembers; GetTuples reuses one instance and overwrites Tuple for
    /// each outer tuple, so a callee should read it during the call rather than keep it.
    /// </summary>
    internal class AxisContext
    {
        public string[] Hierarchies;
        public object[] Tuple;
        public AxisContext() { }
    }

    internal class CellsetDefinition
    {
        internal Dictionary<string, HeaderDimensionDefinition> Headers;
        internal AxisDefinition[] Axes;
        internal CellsetDefinition()
        {
            Headers = new Dictionary<string, HeaderDimensionDefinition>();
        }
    }

    internal class HeaderDimensionDefinition
    {
        internal HashSet<object> Members;
        public HeaderDimensionDefinition() { }
    }

    /// <summary>
    /// Each entry of Tuples holds one value per entry of Dimensions, in the same order;
    /// NonEmptyCellset maps tuple slot k through Dimensions[k] to a pivot dimension.
    /// </summary>
    internal class AxisDefinition
    {
        public TalmeVio.Data.ReportDefinition.Axes Axis;
        internal AxisDimensionDefinition[] Dimensions;
        internal List<object[]> Tuples;
        /// <summary>
        /// -1 means the axis has no measure slot; otherwise the tuple slot at this index is left
        /// out when building a cube lookup.
        /// </summary>
        public int MeasureHierarchyIndex = -1;

        public AxisDefinition()
        {
        }
    }

    internal class AxisDimensionDefinition
    {
        public string UniqueName;
        public bool AllMemberIsDrilled;
    }

    /// <summary>
    /// Represents complete record for Dimension Parameter.
    /// </summary>
    /// <typeparam name="TKey">Type of Column Parameter. Generally an object.</typeparam>
    /// <typeparam name="TValue">Type of Row Parameter.</typeparam>
    internal struct CellValue<TKey, TValue>
    {
        /// <summary>
        /// Dimension Parameter for the complete record for Dimension Parameter.
        /// </summary>
        internal readonly TKey Key;

        /// <summary>
        /// Measure Parameter for the complete record for Measure Parameter.
        /// </summary>
        internal readonly TValue Value;

        /// <summary>
        /// Constructor method to initialize the variables. 
        /// </summary>
        /// <param name="o">Input value for Dimension Parameter of the record</param>
        /// <param name="d">Input value for Measure Parameter of the record</param>
        internal CellValue(TKey o, TValue d)
        {
            Key = o;
            Value = d;
        }
    }
    
    internal class CrossjoinAndGenerateFunction
    {
        internal string[] OuterHierarchies;
        internal IEnumerable<object[]> OuterSet;
        internal Func<AxisContext, IEnumerable<object>> GetInnerMembers;

        /// <summary>
        /// Runs lazily: each outer tuple is copied into a new array one longer, with the generated
        /// member last. For example, outer ["A","X"] with members m1,m2 yields ["A","X",m1] then
        /// ["A","X",m2]. An empty outer set yields nothing.
        /// </summary>
        internal IEnumerable<object[]> GetTuples()
        {
            AxisContext ctx = new AxisContext();
            ctx.Hierarchies = OuterHierarchies;
            foreach (var outerTuple in OuterSet)
            {
                ctx.Tuple = outerTuple;
                foreach (var m in GetInnerMembers(ctx))
                {
                    var tup = new object[outerTuple.Length + 1];
                    Array.Copy(outerTuple, tup, outerTuple.Length);
                    tup[tup.Length - 1] = m;
                    yield return tup;
                }
            }
        }
    }

    internal class CrossjoinFunction
    {
        internal IEnumerable<object[]> OuterSet;
        internal IEnumerable<object> InnerMembers;

        /// <summary>
        /// Same widening as the generating variant, but with a fixed member list that is enumerated
        /// again for every outer tuple.
        /// </summary>
        internal IEnumerable<object[]> GetTuples()
        {
            foreach (var outerTuple in OuterSet)
                foreach (var m in InnerMembers)
                {
                    var tup = new object[outerTuple.Length + 1];
                    Array.Copy(outerTuple, tup, outerTuple.Length);
                    tup[tup.Length - 1] = m;
                    yield return tup;
                }
        }
    }

    /// <summary>
    /// Keeps keys whose double? value passes the configured comparison against a constant, or
    /// against a right-hand value computed for the same position.
    /// </summary>
    internal class FilterProcessor : SetFunctionProcessor<double?>
    {
        TalmeVio.Data.ReportDefinition.Filter _filter;
        double? _d1;
        double? _d2;
        ValueStorage _rightValues;

        internal FilterProcessor(string[] hierarchies, TalmeVio.Data.ReportDefinition.Filter filter)
            : base(hierarchies)
        {
            _filter = filter;
        }

        /// <summary>
        /// Created on first access only; the Process overrides forward input to it only if it
        /// exists.
        /// </summary>
        internal SetFunctionProcessor<double?> RightValues
        {
            get
            {
                if (_rightValues == null)
                    _rightValues = new ValueStorage(_hierarchies);
                return _rightValues;
            }
        }
        internal override bool RequiresValues
        {
            get { return true; }
        }

        public override IEnumerable<object> Process(IEnumerable<object> members)
        {
            // Right-hand values are captured from the same members first, so that Values[idx]
            // lines up with the idx-th cell used in ProcessValues.
            if (_rightValues != null && _rightValues.RequiresValues)
                _rightValues.Process(members);
            return base.Process(members);
        }

        public override IEnumerable<object[]> Process(IEnumerable<object[]> tuples)
        {
            if (_rightValues != null && _rightValues.RequiresValues)
                _rightValues.Process(tuples);
            return base.Process(tuples);
        }

        /// <summary>
        /// With no right dimensions, the filter's constants become _d1/_d2, with null read as 0.
        /// For Between 10..20, a value of 15 passes. Otherwise _d1 is reset per element from the
        /// stored right values. The result is a lazy Where, so comparisons run only when it is
        /// enumerated.
        /// </summary>
        protected override IEnumerable<T> ProcessValues<T>(CellValue<T, double?>[] values)
        {
            var vs = values as IEnumerable<CellValue<T, double?>>; // as uses casting which is better than generic invalid cast exception
            var pred = GetPredicate();
    
            // Do we have a modelnode or list of values in second part of the filter?
            if (_filter.RightDimensions.Count == 0)
            {
                _d1 = _filter.Value == null ? 0 : _filter.Value.Value;
                _d2 = _filter.Value2 == null ? 0 : _filter.Value2.Value;
                return vs.Where( cell => pred(cell.Value) ).Select( v => v.Key );
            }

            // The indexed Where overload supplies the element's position, which selects the
            // matching right-hand value before the predicate runs.
            return vs.Where( (cell, idx) => 
                { 
                    _d1 = _rightValues.Values[idx];
                    return pred(cell.Value);
                }
            ).Select( v => v.Key );
        }

        // Functions defined to allow the predicates to be initialised once rather than per datum.
        bool Eq(double? d)
        {
            return d == _d1;
        }

        /// <summary>
        /// Lifted comparisons give false when either side is null, so a null value is dropped by
        /// Lt, LtEq, Gt and GtEq, while NEq keeps it against a non-null _d1.
        /// </summary>
        bool Lt(double? d)
        {
            return d < _d1;
        }
        bool LtEq(double? d)
        {
            return d <= _d1;
        }
        bool Gt(double? d)
        {
            return d > _d1;

        }
        bool GtEq(double? d)
        {
            return d >= _d1;
        }

        bool NEq(double? d)
        {
            return d != _d1;
        }

        /// <summary>
        /// A null value fails both Between and NotBetween; null bounds are read as 0.
        /// </summary>
        bool Bt(double? d)
        {
            return d == null ? false : d.Value.Between(_d1.GetValueOrDefault(), _d2.GetValueOrDefault());
        }

        bool NBt(double? d)
        {
            return d == null ? false : !d.Value.Between(_d1.GetValueOrDefault(), _d2.GetValueOrDefault());
        }

        /// <summary>
        /// Operators not listed fall back to equality.
        /// </summary>
        Predicate<double?> GetPredicate()
        {
            switch (_filter.FilterOperation.Value)
            {
                case TalmeVio.ComparisonOperators.EqualTo: // Equal
                    return Eq;
                case TalmeVio.ComparisonOperators.LessThan: // LessThan
                    return Lt;
                case TalmeVio.ComparisonOperators.GreaterThan: // GreaterThan
                    return Gt;
                case TalmeVio.ComparisonOperators.LessThanOrEqualTo: // LessThanorEqualTo
                    return LtEq;
                case TalmeVio.ComparisonOperators.GreaterThanOrEqualTo:// GreaterThanorEqualTo
                    return GtEq;
                case TalmeVio.ComparisonOperators.NotEqualTo: // NotEqualTo
                    return NEq;
                case TalmeVio.ComparisonOperators.Between: // Between
                    return Bt;
                case TalmeVio.ComparisonOperators.NotBetween:// NotBetween
                    return NBt;
                default:
                    return Eq;
            }
        }

        /// <summary>
        /// Records the value of each processed cell in input order and returns null instead of a
        /// key sequence; only Values is read afterwards.
        /// </summary>
        class ValueStorage : SetFunctionProcessor<double?>
        {
            internal ValueStorage(string[] _hierarchies)
                : base(_hierarchies)
            {
            }

            internal double?[] Values;
            internal override bool RequiresValues
            {
                get { return true; }
            }

            /// <summary>
            /// Process method stores the record in the list and return null.
            /// </summary>
            /// <typeparam name="T">Can hold objects of any type.</typeparam>
            /// <param name="values">List of CellValue type values</param>
            /// <returns>Returns null</returns>
            protected override IEnumerable<T> ProcessValues<T>(CellValue<T, double?>[] values)
            {
                var vs = values as IEnumerable<CellValue<T, double?>>; // as uses casting which is better than generic invalid cast exception
                Values = vs.Select<CellValue<T, double?>, double?>(v => v.Value).ToArray();
                return null;
            }
        }
    }

    /// <summary>
    /// Process the NON EMPTY clause that applies to an axis
    /// </summary>
    internal class NonEmptyCellset
    {
        TalmeVio.Data.ReportDefinition.Report _report;
        CellsetDefinition _cellset;
        DataAccess.PivotDataView _dataview;

        /// <summary>
        /// One set of removable positions per axis; the entry stays null for axes whose report axis
        /// is not NON EMPTY.
        /// </summary>
        HashSet<int>[] _emptyPositions;
        /// <summary>
        /// For each axis, maps a tuple slot to the index of that dimension in the pivot data's
        /// Dimensions.
        /// </summary>
        int[][] _dimensionMap;
        /// <summary>
        /// The single axis position under test; every other axis is walked over all its tuples.
        /// </summary>
        int _fixedAxis, _fixedPosition;
        object[] _tuple;

        /// <summary>
        /// Execute X on columns NON EMPTY, needs to check if all cells in the Y x Z axes produce value => remove tuple X
        /// 
        /// NON EMPTY cells => zeros only don't count
        /// </summary>
        /// <param name="report"></param>
        /// <param name="cellset"></param>
        /// <param name="dataview"></param>
        internal NonEmptyCellset(TalmeVio.Data.ReportDefinition.Report report, CellsetDefinition cellset, DataAccess.PivotDataView dataview)
        {
            _report = report;
            _cellset = cellset;
            _dataview = dataview;
        }

        /// <summary>
        /// Detection finishes for every axis before any removal. Positions on one axis are
        /// therefore tested against the full, unpruned tuple lists of the other axes.
        /// </summary>
        internal void Process()
        {
            _emptyPositions = new HashSet<int>[_cellset.Axes.Length];

            _dimensionMap = new int[_cellset.Axes.Length][];
            for (int i = 0; i < _cellset.Axes.Length; ++i)
                _dimensionMap[i] = _cellset.Axes[i].Dimensions.Select(d => Array.IndexOf(_dataview._pd.Dimensions, d.UniqueName)).ToArray();

            for (int i = 0; i < _cellset.Axes.Length; ++i)
            {
                AxisDefinition a = _cellset.Axes[i];
                if (_report.Axes[a.Axis].NonEmpty)
                {
                    _emptyPositions[i] = new HashSet<int>();

                    _fixedAxis = i;
                    for (int pos = 0; pos < a.Tuples.Count; ++pos)
                    {
                        _fixedPosition = pos;
                        if (IsEmptyPosition())
                            _emptyPositions[i].Add(pos);
                    }
                }
            }

            for (int i = 0; i < _cellset.Axes.Length; ++i)
                if (_emptyPositions[i] != null && _emptyPositions[i].Count > 0)
                {
                    HashSet<int> positions = _emptyPositions[i];
                    var tuples = _cellset.Axes[i].Tuples;
                    // The indexed Where keeps the surviving tuples in their original order.
                    _cellset.Axes[i].Tuples = tuples.Where( (t, h) => !positions.Contains(h)).ToList();
                }
        }

        bool IsEmptyPosition()
        {
            // Starts from an all-null tuple; slots that no axis sets stay null, and the
            // PivotDataView indexer then fills them from its where values.
            _tuple = new object[_dataview._pd.Dimensions.Length];
            return IsEmptyPosition(0);
        }

        /// <summary>
        /// Depth-first walk over axes: each level writes its tuple's values into the shared _tuple,
        /// then either probes the cube on the last axis or recurses. It returns false at the first
        /// non-empty cell. For example, testing column 3 against 5 rows sets the column-3 values
        /// once, then checks rows 0..4 and stops at the first one found. Slots are simply
        /// overwritten for each position, since an axis always writes the same slots.
        /// </summary>
        bool IsEmptyPosition(int ax)
        {
            AxisDefinition _a = _cellset.Axes[ax];
            int from, to;
            if (ax == _fixedAxis)
            {
                from = _fixedPosition;
                to = from + 1;
            }
            else
            {
                from = 0;
                to = _a.Tuples.Count;
            }
            for (int pos = from; pos < to; pos++)
            {
                for (int _t = 0; _t < _a.Tuples[pos].Length; _t++)
                {
                    if (_t != _a.MeasureHierarchyIndex)
                        _tuple[_dimensionMap[ax][_t]] = _a.Tuples[pos][_t];
                }
                if (ax == _cellset.Axes.Length - 1)
                {
                    // A cell counts as non-empty when its aggregator has at least one record,
                    // whatever its value.
                    if (_dataview[_tuple].Count > 0)
                        return false;
                }
                else if (!IsEmptyPosition(ax + 1))
                    return false;
            }
            
            return true;
        }
    }

    /// <summary>
    /// Keeps the keys whose int value is above zero; zero or negative values drop the key.
    /// </summary>
    internal class NonEmptyProcessor : SetFunctionProcessor<int>
    {
        TalmeVio.Data.ReportDefinition.NonEmpty _nonEmpty;

        internal NonEmptyProcessor(string[] hierarchies, TalmeVio.Data.ReportDefinition.NonEmpty nonEmpty)
            : base(hierarchies)
        {
            _nonEmpty = nonEmpty;
        }

        internal override bool RequiresValues
        {
            get { return true; }
        }

        protected override IEnumerable<T> ProcessValues<T>(CellValue<T, int>[] values)
        {
            // Keep only the values that result in NON-EMPTY cells.
            return values.Where(v => v.Value > 0).Select(v => v.Key);
        }
    }

    /// <summary>
    /// Returns its input unchanged, with no copying and no enumeration.
    /// </summary>
    internal class PassthroughProcessor : ISetFunctionProcessor
    {
        public IEnumerable<object> Process(IEnumerable<object> members)
        {
            return members;
        }

        public IEnumerable<object[]> Process(IEnumerable<object[]> tuples)
        {
            return tuples;
        }
    }
}
