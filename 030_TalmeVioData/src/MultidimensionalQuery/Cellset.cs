using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using Serilog;

namespace TalmeVio.Data.MultidimensionalQuery
{
    [DebuggerDisplay("Calculation : {UniqueName}, {Caption}")]
    internal abstract class Calculation
    {
        public Calculation(string un, string cap)
        {
            UniqueName = un;
            Caption = cap;
        }

        public string UniqueName { get; set; }

        public string Caption { get; set; }

        internal int SolveOrder { get; set; }
    }

    internal class AggregateCalculation<TMember, TKey> : Calculation where TKey : IEquatable<TKey> where TMember : IMember<TKey>
    {
        internal IEnumerable<TMember> Members { get; private set; }

        internal AggregateTypes Aggregate { get; private set; }

        internal AggregateCalculation(string un, string cap, IEnumerable<TMember> members, AggregateTypes aggregate) : base(un, cap)
        {
            Members = members;
            Aggregate = aggregate;
        }
    }

    [DebuggerDisplay("MdxCalculation : {UniqueName}, {Caption}, {Mdx}")]
    internal class MdxCalculation : Calculation
    {
        internal string Mdx { get; private set; }

        internal MdxCalculation(string un, string cap, string mdx) : base(un, cap)
        {
            this.Mdx = mdx;
        }
    }

    /// <summary>
    /// Collects query reader events into axes, tuples and cells. Event order matters: axes info
    /// first, then axes, then cells.
    /// </summary>
    internal class Cellset<TMember, TKey> : QueryReaderHandler where TKey : IEquatable<TKey> where TMember : IMember<TKey>
    {
        protected ReportToTupleQueryConvertor<TMember, TKey> _convertor;
        private readonly string _measHierUn;
        private readonly ITalmeVioLogger _logger;

        internal int[] AxesSizes = null;
        internal List<List<AxisInfo>> AxisInfos = null;
        internal List<Dictionary<TMember[], int>> AxisTupleLookup = null;
        internal List<List<MemberInfo<TMember>[]>> AxisTuples = null;
        protected List<CellInfo> CellData = null;
        private HierarchyMembers<TMember, TKey>[][] _hierarchyMembers = null;
        private int _currAxis;
        private TMember[] _currMemberTuple = null;
        private MemberInfo<TMember>[] _currInfoTuple = null;

        public Cellset(ReportToTupleQueryConvertor<TMember, TKey> convertor, ITalmeVioLogger logger = null)
        {
            _convertor = convertor;
            // Used in OnAxes to recognise the measures hierarchy when handling native calculated
            // members.
            _measHierUn = convertor.Accessor.GetCubeProp(convertor.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        /// <summary>
        /// If true, the reader will provide the cell data.
        /// </summary>
        public override bool ReadCellData => true;

        /// <summary>
        /// If true, the client will be informed of axis hierarchies, and axis tuples
        /// </summary>
        public override bool ReadAxesInfo => true;

        /// <summary>
        /// If true, the reader will be informed of axis positions, and axis tuples
        /// </summary>
        public override bool ReadAxes => true;

        /// <summary>
        /// Returns the cell information for the given ordinal
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        internal CellInfo GetCellData(int ordinal)
        {
            // Ordinals beyond the collected cells give null, since cells are only stored up to the
            // highest index set. A negative ordinal still throws.
            if (ordinal >= CellData.Count)
            {
                return null;
            }
            return CellData[ordinal];
        }

        /// <summary>
        /// MUST always be called before any <see cref="OnAxesInfo"/> events. 
        /// Initialises any arrays related to Axes reporting
        /// </summary>
        public override void OnBeforeAxesInfo()
        {
            AxisInfos = new List<List<AxisInfo>>();
        }

        /// <summary>
        /// Adds an Axis information object to the axis positions. 
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="UniqueName"></param>
        /// <param name="Properties"></param>
        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Axes may be reported out of order, so the list is padded with empty axes up to this
            // index. For example, axis 2 arriving first creates axes 0 to 2.
            while (AxisInfos.Count <= Axis)
            {
                AxisInfos.Add(new List<AxisInfo>());
            }

            var ax = new AxisInfo(Axis, UniqueName, Properties);
            AxisInfos[Axis].Add(ax);
        }

        /// <summary>
        /// Called after all Axes Information has been collected.
        /// </summary>
        public override void OnAfterAxesInfo()
        {
        }

        /// <summary>
        /// MUST be called before OnAxes events. Initialises any arrays relating to the positional information. 
        /// </summary>
        public override void OnBeforeAxes()
        {
            // One lookup, tuple list and hierarchy member array per axis. All of them are indexed
            // in the same way as AxisInfos.
            AxisTupleLookup = AxisInfos.Select(CreateAxisTupleLookup).ToList();
            AxisTuples = AxisInfos.Select((List<AxisInfo> axInfo) => new List<MemberInfo<TMember>[]>()).ToList();
            _hierarchyMembers = (from axInfo in AxisInfos
                                 select axInfo.Select((AxisInfo info) => _convertor.GetHierarchyMembers(info.UniqueName)).ToArray<HierarchyMembers<TMember, TKey>>())
                                 .ToArray<HierarchyMembers<TMember, TKey>[]>();
        }

        /// <summary>
        /// Called for each dimension, positional cell member
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="DimensionIndex"></param>
        /// <param name="UniqueName"></param>
        /// <param name="Caption"></param>
        /// <param name="LevelName"></param>
        /// <param name="LevelNumber"></param>
        /// <param name="DisplayInfo"></param>
        /// <param name="Properties"></param>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Convert the un string to a tuple, and store

            TMember member;
            // DimensionIndex must be within the hierarchies reported for this axis in OnAxesInfo.
            var dim = AxisInfos[Axis][DimensionIndex].UniqueName;

            // Special Case of Native calculated measures.
            if (_convertor.SupportsNativeCalculatedMembers && dim == _measHierUn
                && _convertor.NativeCalculationUniqueNames.TryGetValue(UniqueName, out TKey key)
                && _convertor.NativeCalculationMembers.TryGetValue(key, out member))
            {
            }
            else
            {
                var key2 = _convertor.GetKeyFromUniqueName(dim, UniqueName);

                // If we can't find it by key, see if we previously found it by unique name
                if (!_hierarchyMembers[Axis][DimensionIndex].memberLookupByKey.TryGetValue(key2, out member))
                {
                    // As a fallback, a calculated member can be found by its unique name on any
                    // hierarchy. A member that resolves neither way aborts the read.
                    if (!_convertor.NativeCalculationUniqueNames.TryGetValue(UniqueName, out key)
                        || !_convertor.NativeCalculationMembers.TryGetValue(key, out member))
                    {
                        throw new InvalidOperationException("Could not find member for " + UniqueName);
                    }
                }
            }

            var ax = new MemberInfo<TMember>(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties, member);
            OnAxes(ax);
        }

        /// <summary>
        /// Adds an axis position for the given dimensionIndex, axis
        /// </summary>
        /// <param name="memberInfo"></param>
        public void OnAxes(MemberInfo<TMember> memberInfo)
        {
            var axis = memberInfo.Axis;
            var dimensionIndex = memberInfo.DimensionIndex;

            // Dimension 0 marks the start of a new position, so the tuple built so far is stored
            // first. Members of a position must arrive with dimension 0 first.
            if (dimensionIndex == 0)
            {
                AddCurrentTuple();
                _currAxis = axis;
                _currInfoTuple = new MemberInfo<TMember>[AxisInfos[axis].Count];
                _currMemberTuple = new TMember[AxisInfos[axis].Count];
            }

            // The tuple arrays are sized from AxisInfos, so an index that is out of range throws
            // here.
            _currMemberTuple[dimensionIndex] = memberInfo.Member;
            _currInfoTuple[dimensionIndex] = memberInfo;
        }

        /// <summary>
        /// Called after all members have been added for the axes positions 
        /// </summary>
        public override void OnAfterAxes()
        {
            // The last position is never followed by a dimension 0 event, so it is flushed here.
            // Sizes can only be computed after that flush.
            AddCurrentTuple();

            // Init axes sizes
            InitAxesSizes();
        }

        private void AddCurrentTuple()
        {
            // Fill in the last one
            if (_currInfoTuple != null)
            {
                // Add to the axis tuples
                try
                {
                    // The value is the tuple's position in AxisTuples. Dictionary.Add throws
                    // ArgumentException when an equal tuple, as judged by the convertor's
                    // comparer, is already present.
                    AxisTupleLookup[_currAxis].Add(_currMemberTuple, AxisTuples[_currAxis].Count);
                }
                catch (ArgumentException ex)
                {
                    TalmeVioLogger.LogEventLevel level = _convertor.AllowDuplicateTuplesInCellset ? TalmeVioLogger.LogEventLevel.Warning : TalmeVioLogger.LogEventLevel.Error;
                    _logger.Write(level, ex, "Found duplicate tuple for ({uniqueNames}) keys ({keys}).",
                        _currInfoTuple.Select(x => x.UniqueName),
                        _currInfoTuple.Select(x => x.Member.Key));

                    // When duplicates are allowed, the lookup keeps the first position's index.
                    // The duplicate is still appended to AxisTuples below, so AxesSizes counts it.
                    if (!_convertor.AllowDuplicateTuplesInCellset)
                    {
                        throw new ArgumentException("Found duplicate tuple for (" +
                            _currInfoTuple.Select(x => x.UniqueName).Join(", ") + ") keys (" +
                            _currInfoTuple.Select(x => x.Member.Key?.ToString()).Join(", ") + ").", ex);
                    }
                }

                // Add to the axis definitions
                AxisTuples[_currAxis].Add(_currInfoTuple);
            }
        }

        /// <summary>
        /// Calculates the axis size arrays, indexed by axis, value is the number of tuples on the axis
        /// </summary>
        internal void InitAxesSizes()
        {
            // One entry per axis. For example, 3 row positions and 4 column positions give {3, 4}.
            AxesSizes = AxisTuples.Select(ax => ax.Count).ToArray();
        }

        /// <summary>
        /// Represents a format string for measures with no format info
        /// </summary>
        public string DefaultMeasureFormat { get; internal set; }

        /// <summary>
        /// A lookup from with member unique name to format
        /// </summary>
        public Dictionary<string, string> MeasureFormats { get; internal set; }

        /// <summary>
        /// Called to pass global formatting information to the cell set. If data is provided per cell, per call, then <code>OnCell(int, data,string,OrderedDictionary&lt;string,string, &gt;)</code> overload should be used.
        /// </summary>
        /// <param name="defaultFormat"></param>
        /// <param name="measureFormats"></param>
        public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
        {
            DefaultMeasureFormat = defaultFormat;
            MeasureFormats = measureFormats;
        }

        /// <summary>
        /// Initialises the cells list with capacity for all cells.
        /// </summary>
        internal void InitCellData()
        {
            // Capacity is the product of the axis sizes. For example, {3, 4} gives 12. With no
            // axes the seed gives 1. Requires that OnAfterAxes has already run.
            CellData = new List<CellInfo>(AxesSizes.Aggregate(1, (x, y) => x * y));
        }

        /// <summary>
        /// Called once prior to any cell events. Allows initialisation of required data structures.
        /// </summary>
        public override void OnBeforeCells()
        {
            InitCellData();
        }

        /// <summary>
        /// Adds a cell to the cellset
        /// </summary>
        /// <param name="CellIndex"></param>
        /// <param name="Value"></param>
        /// <param name="FormatString"></param>
        /// <param name="Properties"></param>
        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            var c = new CellInfo(CellIndex, Value, FormatString, Properties);
            SetCell(c);
        }

        /// <summary>
        /// Adds an error to the cellset
        /// </summary>
        /// <param name="CellIndex"></param>
        /// <param name="ErrorNumber"></param>
        /// <param name="ErrorDescription"></param>
        /// <param name="Properties"></param>
        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            var c = new CellInfo(CellIndex, ErrorNumber, ErrorDescription, Properties);
            SetCell(c);
        }

        /// <summary>
        /// Adds a string to the cellset
        /// </summary>
        /// <param name="CellIndex"></param>
        /// <param name="Text"></param>
        /// <param name="Properties"></param>
        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            var c = new CellInfo(CellIndex, Text, Properties);
            SetCell(c);
        }
        public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
        {
            var c = new CellInfo(CellIndex, Value, Properties);
            SetCell(c);
        }

        /// <summary>
        /// Cells can arrive sparse or out of order. The list is padded with nulls so that the list
        /// index always equals CellIndex. For example, with Count 2 and index 5, three nulls are
        /// added, taking Count to 5, and the cell is then appended at position 5.
        /// </summary>
        internal virtual void SetCell(CellInfo cell)
        {
            var index = cell.CellIndex;

            // Ensure the list is big enough
            while (CellData.Count < index)
            {
                CellData.Add(null);
            }

            // Make sure index is within range
            if (index < CellData.Count)
            {
                // Overwrite the old cell if there is one
                CellData[index] = cell;
            }
            else
            {
                // Otherwise append the cell to the end of the list
                CellData.Add(cell);
            }
        }

        /// <summary>
        /// Called upon completion of the cells event
        /// </summary>
        public override void OnAfterCells()
        {
        }

        /// <summary>
        /// Cells are replaced by null instead of being removed, so the ordinals of the remaining
        /// cells stay the same.
        /// </summary>
        internal void ReplaceValuesWithNull(Predicate<CellInfo> predicate)
        {
            for (int i = 0; i < CellData.Count; i++)
            {
                var cellInfo = CellData[i];
                if (cellInfo != null && predicate(cellInfo))
                {
                    // Cells that are already null are never passed to the predicate.
                    CellData[i] = null;
                }
            }
        }

        private Dictionary<TMember[], int> CreateAxisTupleLookup(List<AxisInfo> axInfo)
        {
            // Member arrays need the convertor's comparer. The default array comparer would
            // compare references, so equal tuples would never match.
            return new Dictionary<TMember[], int>(_convertor.MemberArrayEqualityComparer);
        }

        internal class SliceReducer
        {
            /// <summary>
            /// Treats the last axis as the filter axis and builds a cellset of the other axes for
            /// the one filter tuple made from filterSlice.
            /// </summary>
            internal Cellset<TMember, TKey> GetCellsetForFilterSlice(Cellset<TMember, TKey> originalCellset, string[] filterDimensionality, TMember[] filterSlice)
            {
                int dimensionality = originalCellset.AxesSizes.Length - 1;

                // Create a new cellset
                var newCellset = new Cellset<TMember, TKey>(originalCellset._convertor);
                newCellset.AxesSizes = new int[dimensionality];
                Array.Copy(originalCellset.AxesSizes, newCellset.AxesSizes, dimensionality);

                newCellset.AxisInfos = new List<List<AxisInfo>>(dimensionality);
                // The per-axis lists themselves are shared with the original cellset, not copied.
                // Changing them affects both cellsets.
                newCellset.AxisInfos.AddRange(originalCellset.AxisInfos.Take(dimensionality));

                newCellset.AxisTupleLookup = new List<Dictionary<TMember[], int>>(dimensionality);
                newCellset.AxisTupleLookup.AddRange(originalCellset.AxisTupleLookup.Take(dimensionality));

                newCellset.AxisTuples = new List<List<MemberInfo<TMember>[]>>(dimensionality);
                newCellset.AxisTuples.AddRange(originalCellset.AxisTuples.Take(dimensionality));

                newCellset.DefaultMeasureFormat = originalCellset.DefaultMeasureFormat;
                if (originalCellset.MeasureFormats != null)
                {
                    // Measure formats are copied, so changes to either dictionary do not reach the
                    // other.
                    newCellset.MeasureFormats = new Dictionary<string, string>(originalCellset.MeasureFormats);
                }

                // Get a properly typed array of keyto use for tuple matching
                var uns = originalCellset.AxisInfos[dimensionality].Select(ax => ax.UniqueName).ToArray();
                var keys = new TMember[uns.Length];
                // Hierarchies on the filter axis that do not appear in filterDimensionality keep
                // default(TMember) in the key.
                for (int i = 0; i < keys.Length; i++)
                {
                    var keyIndex = Array.IndexOf(filterDimensionality, uns[i]);
                    if (keyIndex != -1)
                    {
                        keys[i] = filterSlice[keyIndex];
                    }
                }

                // A filter tuple that is not on the axis produces a cellset with no cells.
                // GetCellData then returns null for every ordinal.
                if (!originalCellset.AxisTupleLookup[dimensionality].TryGetValue(keys, out int idx))
                {
                    newCellset.CellData = new List<CellInfo>();
                }
                else
                {
                    // Restore the multidimensional position
                    int[] axesTotalSize = GetTotalSizes(originalCellset.AxesSizes);
                    int[] positionInSlice = new int[originalCellset.AxesSizes.Length];
                    // Every other axis coordinate stays 0, so the ordinal points at the first cell
                    // of this filter position.
                    positionInSlice [positionInSlice.Length -1] = idx;

                    int sliceCellIndex = GetCellOrdinalFromTotalSizes(axesTotalSize, positionInSlice);

                    // total size of a slice of the original cellset will result in all cells in a column
                    int numberOfCellsInSlice = axesTotalSize[axesTotalSize.Length -1];
                    newCellset.CellData = new List<CellInfo>(numberOfCellsInSlice);
                    // Also bounded by the original cell count. A slice that runs past the
                    // collected cells ends early instead of failing.
                    for (int i = 0; i < numberOfCellsInSlice && i < originalCellset.CellData.Count; i++)
                    {
                        // Gaps in the original data are carried across as nulls, which keeps new
                        // ordinals aligned with i.
                        var cell = originalCellset.GetCellData(sliceCellIndex + i);

                        if(cell != null && idx != 0)
                            cell = cell.CloneWithNewIndex(i);
                        
                        newCellset.CellData.Add(cell);
                    }
                }

                return newCellset;
            }
        }
    }

    [DebuggerDisplay("{UniqueName}")]
    internal class AxisInfo
    {
        public AxisInfo(int axis, string uniqueName, List<string> properties)
        {
            Axis = axis;
            UniqueName = uniqueName;
            Properties = properties;
        }

        public int Axis { get; internal set; }

        public string UniqueName { get; private set; }

        public List<string> Properties { get; private set; }
    }

    [DebuggerDisplay("{UniqueName}")]
    internal class MemberInfo<TMember>
    {
        public MemberInfo(int axis, int dimensionIndex, string uniqueName, string caption, string levelName, int levelNumber, MemberDisplayInfo displayInfo, PropertyCollection properties, TMember member)
        {
            Axis = axis;
            DimensionIndex = dimensionIndex;
            UniqueName = uniqueName;
            Caption = caption;
            LevelName = levelName;
            LevelNumber = levelNumber;
            DisplayInfo = displayInfo;
            Properties = properties;
            Member = member;
        }

        public int Axis { get; internal set; }

        public int DimensionIndex { get; internal set; }

        public string UniqueName { get; private set; }

        public string Caption { get; private set; }

        public string LevelName { get; private set; }

        public int LevelNumber { get; private set; }

        public MemberDisplayInfo DisplayInfo { get; private set; }

        public PropertyCollection Properties { get; private set; }

        public TMember Member { get; private set; }
    }

    [DebuggerDisplay("{CellIndex} - {DebugText}")]
    internal class CellInfo
    {
        public int CellIndex { get; internal set; }
        public double? Number { get; private set; }
        public string FormatString { get; private set; }
        public string Text { get; private set; }
        public bool? Bool { get; private set; }
        public long ErrorNumber { get; private set; }
        public string ErrorDescription { get; private set; }
        public OrderedDictionary<string, string> Properties { get; private set; }
        /// <summary>
        /// The first populated field wins, in this order: number, text, bool, error. For example,
        /// description "X" with number 5 gives "X (5)". An error number of 0 counts as no error
        /// number.
        /// </summary>
        public object Value
        {
            get
            {
                if (Number.HasValue) return Number.Value;
                if (Text != null) return Text;
                if (Bool.HasValue) return Bool.Value;
                if (ErrorDescription != null && ErrorNumber != 0) return $"{ErrorDescription} ({ErrorNumber})";
                if (ErrorDescription != null) return ErrorDescription;
                if (ErrorNumber != 0) return ErrorNumber;
                return null;
            }
        }
        internal string DebugText
        {
            get
            {
                if (Number.HasValue) return Number.Value.ToString();
                if (Text != null) return Text;
                if (Bool.HasValue) return Bool.Value.ToString();
                if (ErrorDescription != null) return "Err: " + ErrorDescription;
                if (ErrorNumber != 0) return "Err: " + ErrorNumber;
                return null;
            }
        }

        public CellInfo(int cellIndex, double? value, string formatString, OrderedDictionary<string, string> properties)
        {
            CellIndex = cellIndex;
            Number = value;
            FormatString = formatString;
            Properties = properties;
        }

        public CellInfo(int cellIndex, string text, OrderedDictionary<string, string> properties)
        {
            CellIndex = cellIndex;
            Text = text;
            Properties = properties;
        }

        public CellInfo(int cellIndex, bool? value, OrderedDictionary<string, string> properties)
        {
            CellIndex = cellIndex;
            Bool = value;
            Properties = properties;
        }

        public CellInfo(int cellIndex, long errorNumber, string errorDescription, OrderedDictionary<string, string> properties)
        {
            CellIndex = cellIndex;
            ErrorNumber = errorNumber;
            ErrorDescription = errorDescription;
            Properties = properties;
        }

        private CellInfo()
        {
        }

        /// <summary>
        /// Creates a new CellInfo with a different index. Properties is shared by reference with
        /// the source cell, not copied.
        /// </summary>
        internal CellInfo CloneWithNewIndex(int idx)
        {
            return new CellInfo()
            {
                CellIndex = idx,
                Number = this.Number,
                FormatString = this.FormatString,
                Text = this.Text,
                Bool = this.Bool,
                ErrorNumber = this.ErrorNumber,
                ErrorDescription = this.ErrorDescription,
                Properties = this.Properties
            };
        }

        internal class CellOrdinalComparer : IComparer<CellInfo>
        {
            public static IComparer<CellInfo> Instance = new CellOrdinalComparer();

            /// <summary>
            /// Sorts by CellIndex only. A null cell throws.
            /// </summary>
            public int Compare(CellInfo x, CellInfo y)
            {
                return x.CellIndex.CompareTo(y.CellIndex);
            }
        }
    }
}
