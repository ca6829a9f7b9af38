/*
 * Streams a multidimensional query result to a QueryReaderHandler in a fixed order: axis metadata,
 * then axis members, then cells. ReadAll builds the output tuples for each report axis and maps
 * each one to its index in the base cellset, or to one of the two negative markers in
 * CalculationReader for calculated or missing tuples. It then visits every combination of those
 * coordinates and asks GetCell for a value. GetCell reads the base cellset, reads a second cellset
 * that has an extra calculation axis when the filters differ from the base filters, or hands
 * calculated cells to the abstract aggregate and MDX methods. ReadAll sets _outputAxisTuples,
 * _outputTotalSizes, _originalTotalSizes and _hasCalculations, and GetCell reads them, so the cell
 * paths depend on ReadAll having set them first.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using System.Linq;
using System.Globalization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Mdx;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
    /// <summary>
    /// Subclasses supply axis output per member, detection of calculated filters, and the two
    /// calculation kinds; this base class decides which cells need them and builds the coordinates
    /// and tuples they receive.
    /// </summary>
    abstract class CalculationExecutionReader<TMember, TKey> : CalculationReaderBase<TMember, TKey> where TMember : IMember<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Base query result; its axis lookups, tuples and cell data back every non-calculated
        /// output cell.
        /// </summary>
        protected Cellset<TMember, TKey> _cellset;
        /// <summary>
        /// Same axes as _cellset plus one final axis whose hierarchies come from the filters; may
        /// be null, and then custom-filter reads are turned off.
        /// </summary>
        protected Cellset<TMember, TKey> _cellsetWithCalculationAxis;
        protected QueryReaderHandler _handler;

        /// <summary>
        /// Receives each member info of each output tuple, in tuple order, while axes are read.
        /// </summary>
        protected abstract void OnAxes(MemberInfo<TMember> mem);
        protected abstract bool HasCalculatedFilter(TMember[] filters);
        /// <summary>
        /// calcAxIdx and calcMemIdx are the axis and member position reported by
        /// GetNextCalculationForCell for the calculation being applied.
        /// </summary>
        protected abstract CellInfo CalculateAggregate(int[] cellCoords, TMember[] filters, TMember[][] tuples, int depth, int calcAxIdx, int calcMemIdx, AggregateCalculation<TMember, TKey> agg);
        protected abstract CellInfo CalculateMdx(TMember[] filters, TMember[][] tuples, int depth, MdxCalculation mdx);

        /// <summary>
        /// Indexed by cellset axis number; only report axes get an entry, in the same order as the
        /// coordinates stored for them.
        /// </summary>
        private IList<TMember[]>[] _outputAxisTuples;
        /// <summary>
        /// Turns on the calculation branch of GetCell; it is true if the filters hold a calculated
        /// member or if any axis tuple resolved to the calculated marker.
        /// </summary>
        private bool _hasCalculations;
        private bool _hasMissingTuples;

        /// <summary>
        /// Built by QueryReaderHandler.GetTotalSizes from the base cellset axis sizes and used to
        /// turn base coordinates into a cell ordinal.
        /// </summary>
        private int[] _originalTotalSizes;
        /// <summary>
        /// Same idea for the output grid, whose axis sizes are the counts of output tuples;
        /// CalculateCell uses it to decode an output ordinal back into coordinates.
        /// </summary>
        private int[] _outputTotalSizes;

        private int[] _calcCellsetTotalSizes;
        /// <summary>
        /// Entry i is the position, within the filter dimensionality, of the i-th hierarchy on the
        /// calculation axis.
        /// </summary>
        private int[] _filterToCalcAxisMap;

        internal CalculationExecutionReader(
            ReportToTupleQueryConvertor<TMember, TKey> convertor,
            TMember[] filters,
            Cellset<TMember, TKey> cellset,
            Cellset<TMember, TKey> cellsetWithCalculationAxis,
            QueryReaderHandler handler) : base(convertor, filters)
        {
            _cellset = cellset;
            _cellsetWithCalculationAxis = cellsetWithCalculationAxis;
            _handler = handler;
            // InitCalcAxis reads the cellset fields assigned above, so it has to run after them.
            InitResolvers();
            InitCalcAxis();
        }

        void InitCalcAxis()
        {
            if (_cellsetWithCalculationAxis == null)
                return;

            // The calculation axis is always taken as the last axis of the second cellset.
            var calcAxInfo = _cellsetWithCalculationAxis.AxisInfos[_cellsetWithCalculationAxis.AxisInfos.Count - 1];
            _filterToCalcAxisMap = new int[calcAxInfo.Count];
            for (int i = 0; i < _filterToCalcAxisMap.Length; i++)
            {
                // For example, calculation axis hierarchies [Time, Region] and filter
                // dimensionality [Region, Product, Time] give the map [2, 0]; a hierarchy that is
                // not among the filters stops construction.
                var index = Array.IndexOf(_filterDimensionality, calcAxInfo[i].UniqueName);
                if (index == -1)
                    throw new InvalidOperationException(string.Format("Could not find hierarchy {0} in the calculation axis.", calcAxInfo[i].UniqueName));

                _filterToCalcAxisMap[i] = index;
            }
        }

        /// <summary>
        /// Projects a full filter tuple onto the calculation axis order; with the map [2, 0],
        /// filter [r, p, t] becomes [t, r], the key form used by that axis lookup.
        /// </summary>
        TMember[] GetCalcAxisTupleFromFilter(TMember[] filter)
        {
            var tuple = new TMember[_filterToCalcAxisMap.Length];
            for (int i = 0; i < tuple.Length; i++)
            {
                tuple[i] = filter[_filterToCalcAxisMap[i]];
            }
            return tuple;
        }

        protected override IEnumerable<int> ReportAxisNumbers
        {
            get
            {
                foreach (var axConv in Convertor.ReportConvertor.Axes)
                {
                    // Axes are taken in the convertor's order; the first one out of range ends the
                    // sequence, so later report axes are dropped even if their position would fit.
                    int idx = Axis.GetAxisPosition(axConv.Axis.ID);
                    // Break if the axis is beyond our available axes. Useful for charts, which have a canned number of axes
                    if (idx >= _cellset.AxisTupleLookup.Count) break;
                    yield return idx;
                }
            }
        }

        protected override string[][] GetDimensionality()
        {
            // Gives one array of hierarchy unique names per report axis, in the same order as
            // ReportAxisNumbers.
            return ReportAxisNumbers.Select(axNo => _cellset.AxisInfos[axNo].Select(axInfo => axInfo.UniqueName).ToArray()).ToArray();
        }

        /// <summary>
        /// Each handler phase is wrapped in its Before/After calls and runs only when the handler
        /// asks for it; the tuple-to-coordinate mapping below runs even when axes are not sent,
        /// because the cell phase needs it.
        /// </summary>
        internal void ReadAll()
        {
            _handler.OnBegin();

            if (_handler.ReadAxesInfo)
            {
                _handler.OnBeforeAxesInfo();
                foreach (int axNo in ReportAxisNumbers)
                {
                    foreach (var ai in _cellset.AxisInfos[axNo])
                    {
                        _handler.OnAxesInfo(ai.Axis, ai.UniqueName, ai.Properties);
                    }
                }
                _handler.OnAfterAxesInfo();
            }

            _outputAxisTuples = new IList<TMember[]>[_cellset.AxisInfos.Count];
            // Starts from the filters alone; the tuple loop below can only switch it on, never
            // off.
            _hasCalculations = HasCalculatedFilter(_filters);
            _hasMissingTuples = false;
            // Per axis, the cellset index of each output tuple in output order, or a negative
            // marker; this list is the output coordinate system for cells.
            var cellAxisCoords = new List<int>[_cellset.AxisInfos.Count];

            if (_handler.ReadAxes)
                _handler.OnBeforeAxes();
            foreach (var axisIdx in ReportAxisNumbers)
            {
                Dictionary<TMember[], int> cellsetAxisLookup = _cellset.AxisTupleLookup[axisIdx];
                List<MemberInfo<TMember>[]> cellsetTuples = _cellset.AxisTuples[axisIdx];
                // Output tuples can differ from the cellset tuples, for example by holding
                // calculated members or members the cellset did not return.
                var tuples = GetAxisTuples(axisIdx).AsIList();

                _outputAxisTuples[axisIdx] = tuples;
                var coords = cellAxisCoords[axisIdx] = new List<int>();


                var axisMemberProps = GetAxisMemberProperties(axisIdx);
                // One member-info cache per hierarchy on the axis, keyed with the convertor's
                // comparer, so each missing member gets one MemberInfo per axis however many
                // tuples contain it.
                var missingMemberLookups = Convertor.ReportConvertor.Axes[axisIdx].Dimensionality
                    .Select(_ => new Dictionary<TMember, MemberInfo<TMember>>(Convertor.MemberEqualityComparer))
                    .ToArray();

                // For each tuple in the output (calcs or missing ones)
                foreach (var tuple in tuples)
                {
                    var idxInCellset = GetCellsetAxisIndexOfTuple(cellsetAxisLookup, tuple);
                    // The coordinate keeps the marker itself; HasMissingCoord and
                    // HasCalculationCoord later find cells on such tuples by that value.
                    if (idxInCellset == CalculationReader.CellsetTuple_Missing) _hasMissingTuples = true;
                    else if (idxInCellset == CalculationReader.CellsetTuple_Calculated) _hasCalculations = true;
                    coords.Add(idxInCellset);

                    if (_handler.ReadAxes)
                    {
                        MemberInfo<TMember>[] tuplesToSend;
                        if (idxInCellset == CalculationReader.CellsetTuple_Calculated)
                        {
                            tuplesToSend = ConvertTupleWithCalculation(axisIdx, tuple, axisMemberProps, missingMemberLookups);
                        }
                        else if (idxInCellset == CalculationReader.CellsetTuple_Missing)
                        {
                            tuplesToSend = ConvertMissingTuple(axisIdx, tuple, axisMemberProps, missingMemberLookups);
                        }
                        else
                        {
                            // Tuples found in the cellset reuse the member infos the cellset
                            // already holds.
                            tuplesToSend = cellsetTuples[idxInCellset];
                        }

                        foreach (var mem in tuplesToSend)
                            OnAxes(mem);
                    }
                }

            }
            if (_handler.ReadAxes)
                _handler.OnAfterAxes();

            if (_handler.ReadCellData)
            {
                // Either value may be null; format info is sent only if at least one is present
                // after session formats are merged.
                var defaultFormatString = _cellset.DefaultMeasureFormat;
                var formatStrings = _cellset.MeasureFormats;

                // Add in format strings for the session calculations (SessionMembers only).
                // Allows for session members on axes from the original query where you don't want the
                // calcs to just all get their base measure format, which can be wrong anyway.
                foreach (var calc in Convertor.SessionCalculations)
                {
                    // Only registered session members with a non-empty format string add an entry,
                    // keyed by the calculation key and overwriting any cellset format for that
                    // key.
                    if (calc.Value is SessionMember sessionMember && Convertor.IsRegistered(calc.Key))
                    {
                        var formatString = sessionMember.FormatString;
                        if (!string.IsNullOrEmpty(formatString))
                        {
                            // The dictionary is created only when the cellset had no measure
                            // formats and a session format has to be added.
                            formatStrings = formatStrings ?? new Dictionary<string, string>();
                            formatStrings[calc.Key] = formatString;
                        }
                    }
                }

                if (defaultFormatString != null || formatStrings != null)
                {
                    _handler.OnFormatInfo(defaultFormatString, formatStrings);
                }

                _handler.OnBeforeCells();

                _originalTotalSizes = QueryReaderHandler.GetTotalSizes(_cellset.AxesSizes);

                if (_cellsetWithCalculationAxis != null)
                {
                    // Only needed by the custom-filter branch of GetCell, which requires the
                    // second cellset.
                    _calcCellsetTotalSizes = QueryReaderHandler.GetTotalSizes(_cellsetWithCalculationAxis.AxesSizes);
                }

                var outputSizes = cellAxisCoords.Select(ax => ax.Count).ToArray();
                _outputTotalSizes = QueryReaderHandler.GetTotalSizes(outputSizes);

                int cellCounter = 0;
                // cellCounter doubles as the output ordinal; CalculateCell decodes it with
                // _outputTotalSizes to find the tuples of the cell being produced.
                foreach (var coords in cellAxisCoords.IterateCells())
                {
                    // Cancellation is checked at cells 0, 1000, 2000 and so on, not on every cell.
                    if (cellCounter % 1000 == 0) Convertor.CheckCancelled();

                    CellInfo cell = GetCell(coords, cellCounter);
                    if (cell != null)
                    {
                        // Only one handler call is made per cell, in priority order number, text,
                        // bool, error, then properties alone; a cell with none of these sends
                        // nothing but still uses up its ordinal.
                        if (cell.Number.HasValue)
                        {
                            _handler.OnCell(cellCounter, cell.Number, cell.FormatString, cell.Properties);
                        }
                        else if (cell.Text != null)
                        {
                            _handler.OnCell(cellCounter, cell.Text, cell.Properties);
                        }
                        else if (cell.Bool != null)
                        {
                            _handler.OnCell(cellCounter, cell.Bool, cell.Properties);
                        }
                        else if (cell.ErrorDescription != null)
                        {
                            _handler.OnCell(cellCounter, cell.ErrorNumber, cell.ErrorDescription, cell.Properties);
                        }
                        else if (cell.Properties != null)
                        {
                            // A cell that has only properties is still reported, with a null
                            // number and no format string.
                            _handler.OnCell(cellCounter, (double?)null, null, cell.Properties);
                        }
                    }

                    cellCounter++;
                }

                _handler.OnAfterCells();
            }
            _handler.OnEnd();
        }

        (string UniqueName, string Caption)[][] GetAxisMemberProperties(int axNo)
        {
            // Hierarchies without requested properties map to null; otherwise each pair keeps the
            // original property string first and, second, the last parsed name part, or the whole
            // string when it does not parse.
            return _cellset.AxisInfos[axNo].Select(hier => 
                hier.Properties!=null?
                    hier.Properties.Select(str=>
                    {
                        string uniqueName;
                        if (!MdxParser.TryParseUniqueNameParts(str,out var parts,true))
                            uniqueName = str;
                        else
                            uniqueName = parts[parts.Length - 1];
                        return (str, uniqueName);
                    }).ToArray()
                    : null
                ).ToArray();
        }

        internal int GetCellsetAxisIndexOfTuple(int axisIdx, TMember[] tuple)
        {
            var cellsetAxisLookup = _cellset.AxisTupleLookup[axisIdx];
            return GetCellsetAxisIndexOfTuple(cellsetAxisLookup, tuple);
        }
        /// <summary>
        /// A tuple absent from the cellset counts as calculated if any of its members is a key in
        /// Convertor.Calculations, otherwise as missing; found tuples return their index of zero or
        /// more.
        /// </summary>
        internal int GetCellsetAxisIndexOfTuple(Dictionary<TMember[], int> cellsetAxisLookup, TMember[] tuple)
        {
            if (!cellsetAxisLookup.TryGetValue(tuple, out var idxInCellset))
            {
                if (tuple.Any(mem => Convertor.Calculations.ContainsKey(mem)))
                    idxInCellset = CalculationReader.CellsetTuple_Calculated;
                else
                    idxInCellset = CalculationReader.CellsetTuple_Missing;
            }
            return idxInCellset;
        }

        /// <summary>
        /// Entry point for output cells: outputOrdinal lets a calculated cell rebuild its tuples,
        /// and the base filters are used at depth 0.
        /// </summary>
        internal CellInfo GetCell(int[] cellCoords, int outputOrdinal)
        {
            var ret = GetCell(cellCoords, outputOrdinal, _filters, null, 0);
            if (ret != null)
            {
                // Remove the negative sign from negative numbers that are too small to be displayed
                var n = ret.Number;
                // Negative zero compares equal to 0.0, so the bit pattern is compared to find it;
                // the cell is rebuilt with positive zero and keeps its format and properties.
                if ((n != null) && (n.Value == 0.0) && (BitConverter.DoubleToInt64Bits(n.Value) == BitConverter.DoubleToInt64Bits(-0.0)))
                {
                    ret = new CellInfo(ret.CellIndex, 0.0, ret.FormatString, ret.Properties);
                }
            }
            return ret;
        }
        /// <summary>
        /// Used for nested evaluation: tuple i is resolved against cellset axis i, so the tuples
        /// must be given in axis-number order.
        /// </summary>
        internal override CellInfo GetCell(TMember[] filters, TMember[][] tuples, Dictionary<string,TMember> additionalFilters, int depth)
        {
            if (additionalFilters != null) throw new InvalidOperationException("Can not have additionalFilters during calculation execution.");

            var coords = new int[tuples.Length];
            for (int i = 0; i < tuples.Length; i++)
            {
                coords[i] = GetCellsetAxisIndexOfTuple(i, tuples[i]);
            }

            // Passing -1 as the ordinal is harmless here because tuples are supplied, so
            // CalculateCell never decodes it.
            return GetCell(coords, -1, filters, tuples, depth);
        }

        internal CellInfo GetCell(int[] cellCoords, TMember[] filters, TMember[][] tuples, int depth)
        {
            return GetCell(cellCoords, -1, filters, tuples, depth);
        }

        CellInfo GetCell(int[] cellCoords, int outputOrdinal, TMember[] filters, TMember[][] tuples, int depth)
        {
            // Nested calculations raise depth; anything beyond 32 levels is treated as runaway
            // recursion and reported with the cell coordinates.
            if (depth > 32) throw new StackOverflowException("Stack Overflow while calculating at " + string.Join(",", cellCoords.Select(x => x.ToString())));

            CellInfo cell;
            // The calculation branch is checked first, so a cell whose coordinates hold both the
            // calculated and the missing marker is still calculated whenever _hasCalculations is
            // set.
            if (_hasCalculations && (HasCalculationCoord(cellCoords) || HasCalculatedFilter(filters)))
            {
                cell = CalculateCell(cellCoords, outputOrdinal, filters, tuples, depth);
            }
            else if (HasMissingCoord(cellCoords))
            {
                cell = null;
            }
            else if (HasCustomFilter(filters))
            {
                // The output coordinates gain one more entry for the calculation axis; for example
                // [3, 5] with calcIndex 7 becomes [3, 5, 7] before conversion to an ordinal.
                var calcCellCoords = new int[cellCoords.Length + 1];
                Array.Copy(cellCoords, calcCellCoords, cellCoords.Length);
                var calcAxisTuple = GetCalcAxisTupleFromFilter(filters);
                int calcIndex;
                if (_cellsetWithCalculationAxis.AxisTupleLookup[_cellsetWithCalculationAxis.AxisTupleLookup.Count - 1].TryGetValue(calcAxisTuple, out calcIndex))
                {
                    calcCellCoords[calcCellCoords.Length - 1] = calcIndex;
                    var cellOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_calcCellsetTotalSizes, calcCellCoords);
                    cell = _cellsetWithCalculationAxis.GetCellData(cellOrdinal);
                }
                else
                {
                    // A filter combination the second cellset never returned gives an empty cell
                    // rather than an error.
                    cell = null;
                }
            }
            else
            {
                int cellOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_originalTotalSizes, cellCoords);
                cell = _cellset.GetCellData(cellOrdinal);
            }

            // Null is replaced by an empty cell with index -1, so callers of this method never see
            // null.
            var ret = cell ?? new CellInfo(-1, null, null, null);
            return ret;
        }

        static bool HasMissingCoord(int[] coords)
        {
            return Array.IndexOf(coords, CalculationReader.CellsetTuple_Missing) > -1;
        }

        static bool HasCalculationCoord(int[] coords)
        {
            return Array.IndexOf(coords, CalculationReader.CellsetTuple_Calculated) > -1;
        }

        /// <summary>
        /// Returns false without the second cellset, since there is nowhere to read custom filters;
        /// the reference check skips the loop for the common case of unchanged base filters.
        /// </summary>
        bool HasCustomFilter(TMember[] filters)
        {
            if (_cellsetWithCalculationAxis == null)
                return false;

            if (filters == _filters)
                return false;

            // Filters are compared position by position with the convertor's comparer, so both
            // arrays are expected to have the same hierarchy order and length.
            for (int i = 0; i < filters.Length; i++)
            {
                if (!Convertor.MemberEqualityComparer.Equals(filters[i], _filters[i]))
                {
                    return true;
                }
            }

            return false;
        }

        CellInfo CalculateCell(int[] cellCoords, int outputOrdinal, TMember[] filters, TMember[][] tuples, int depth)
        {
            // Tuples are null only on the top-level path from ReadAll; decoding the ordinal gives
            // one tuple index per axis, which picks the tuple from _outputAxisTuples.
            if (tuples == null)
                tuples = QueryReaderHandler.GetCoordinatesFromTotalSizes(_outputTotalSizes, outputOrdinal).Select((tupIdx, axIdx) => _outputAxisTuples[axIdx][tupIdx]).ToArray();

            // GetNextCalculationForCell picks which calculation applies to this cell and where its
            // member sits; the result decides the subclass method to call.
            var (nextCalc, axis, mem) = GetNextCalculationForCell(filters, tuples);

            if (nextCalc is AggregateCalculation<TMember, TKey> agg)
                return CalculateAggregate(cellCoords, filters, tuples, depth, axis, mem, agg);

            if (nextCalc is MdxCalculation mdx)
                return CalculateMdx(filters, tuples, depth, mdx);

            // If the chosen calculation is neither kind, or none was found, the cell is empty.
            return new CellInfo(-1, null, null, null);
        }

        /// <summary>
        /// Builds member infos for tuples not found in the cellset; null members are skipped and
        /// stay null, which lets ConvertTupleWithCalculation pass in only the positions it could
        /// not resolve.
        /// </summary>
        MemberInfo<TMember>[] ConvertMissingTuple(int axis, TMember[] tuple, (string UniqueName, string Caption)[][] axisMemberProps, Dictionary<TMember, MemberInfo<TMember>>[] missingMemberLookups)
        {
            var cellsetAxInfos = _cellset.AxisInfos[axis];

            var memberInfos = new MemberInfo<TMember>[tuple.Length];
            for (int d = 0; d < tuple.Length; d++)
            {
                var hierUn = cellsetAxInfos[d].UniqueName;
                var tupMem = tuple[d];

                if (tupMem == null)
                    continue;

                else
                {
                    if (!missingMemberLookups[d].TryGetValue(tupMem, out var memberInfo))
                    {
                        memberInfo = CreateMemberInfo(axis, axisMemberProps, d, hierUn, tupMem);
                        missingMemberLookups[d][tupMem] = memberInfo;
                    }

                    memberInfos[d] = memberInfo;
                }
            }

            return memberInfos;
        }

        /// <summary>
        /// Builds a MemberInfo from the member itself and metadata queries, since no cellset row
        /// exists for it.
        /// </summary>
        MemberInfo<TMember> CreateMemberInfo(int axis, (string UniqueName, string Caption)[][] axisMemberProps, int dimIdx, string hier, TMember mem)
        {
            var memberUniqueName = Convertor.GetUniqueNameFromMember(hier, mem);
            var levelUniqueName = Convertor.Accessor.GetLevelProp(Convertor.Connection, hier, mem.LevelNumber, "LEVEL_UNIQUE_NAME");

            MemberDisplayInfo displayInfo = MemberDisplayInfo.None;
            // IsDrilled is set only for members with children whose key is in the drill list for
            // this hierarchy position on the axis.
            if (mem.Children?.Count > 0)
            {
                displayInfo |= MemberDisplayInfo.HasChildren;
                if (Convertor.ReportConvertor.Axes[axis].GetDrills()[dimIdx].Contains(mem.Key))
                    displayInfo |= MemberDisplayInfo.IsDrilled;
            }

            var dimMemberProps = dimIdx < axisMemberProps.Length ? axisMemberProps[dimIdx] : null;
            PropertyCollection props = null;
            // Requested system properties are computed by AddSystemProp; other properties are read
            // from the member's own property map, so they are left out entirely when that map is
            // null.
            if (dimMemberProps != null && dimMemberProps.Length > 0)
            {
                props = new PropertyCollection();
                foreach (var kvp in dimMemberProps)
                {
                    var propUn = kvp.UniqueName;
                    var propName = kvp.Caption;

                    if (MemberProperty.IsSystemProperty(propName))
                        AddSystemProp(props, propUn, propName, hier, mem, levelUniqueName);
                    else if (mem.Properties != null)
                    {
                        mem.Properties.TryGetValue(propName, out var propValue);
                        // Formattable values are turned into text with the invariant culture, and
                        // the raw value is stored next to that text.
                        string formattedPropValue = propValue is IFormattable fPropValue ? fPropValue.ToString(null, CultureInfo.InvariantCulture) : propValue?.ToString();
                        props.Add(propUn, formattedPropValue, propValue);
                    }
                }
            }
            return new MemberInfo<TMember>(axis, dimIdx, memberUniqueName, mem.Caption, levelUniqueName, mem.LevelNumber, displayInfo, props, mem);

        }
        /// <summary>
        /// Calculated positions get a synthetic MemberInfo; other positions reuse a cellset member
        /// info with the same key at the same position, and any still unresolved go through
        /// ConvertMissingTuple.
        /// </summary>
        MemberInfo<TMember>[] ConvertTupleWithCalculation(int axis, TMember[] tuple, (string UniqueName, string Caption)[][] axisMemberProps, Dictionary<TMember, MemberInfo<TMember>>[] missingMemberLookups)
        {
            var cellsetAxInfos = _cellset.AxisInfos[axis];
            var cellsetTups = _cellset.AxisTuples[axis];

            var memberInfos = new MemberInfo<TMember>[tuple.Length];
            for (int dimIdx = 0; dimIdx < tuple.Length; dimIdx++)
            {
                var tupMem = tuple[dimIdx];
                if (Convertor.Calculations.TryGetValue(tupMem, out var calc))
                {
                    var hierUn = cellsetAxInfos[dimIdx].UniqueName;
                    // The caption falls back from calculation caption to member caption to the
                    // key's text; with no calculation caption and a member caption "Margin", the
                    // name is "Margin".
                    var name = calc.Caption ?? tupMem.Caption ?? tupMem.Key.ToString();
                    var calcUN = calc.UniqueName ?? Convertor.Accessor.FixMemberName(name, hierUn);
                    var lvlNo = tupMem.LevelNumber;
                    string lvlUN;
                    try
                    {
                        // A level that metadata cannot resolve leaves the level unique name null
                        // instead of stopping the whole axis read.
                        lvlUN = Convertor.Accessor.GetLevelProp(Convertor.Connection, hierUn, lvlNo, "LEVEL_UNIQUE_NAME");
                    }
                    catch (MetadataException) { lvlUN = null; }

                    PropertyCollection props = null;
                    // Only system properties are filled for calculated members, as they have no
                    // stored property values.
                    if (axisMemberProps != null && dimIdx < axisMemberProps.Length && axisMemberProps[dimIdx] != null && axisMemberProps[dimIdx].Length > 0)
                    {
                        var dimMemberProps = axisMemberProps[dimIdx];
                        props = new PropertyCollection();
                        foreach (var kvp in dimMemberProps)
                        {
                            var propUn = kvp.UniqueName;
                            var propName = kvp.Caption;
                            if (MemberProperty.IsSystemProperty(propName))
                                AddSystemProp(props, propUn, propName, hierUn, tupMem, lvlUN);
                        }
                    }
                    memberInfos[dimIdx] = new MemberInfo<TMember>(axis, dimIdx, calcUN, name, lvlUN, lvlNo, MemberDisplayInfo.None, props, tupMem);
                }
                else
                {
                    // Takes the first cellset tuple whose member at this position has an equal
                    // key; none gives null, which is handled below.
                    memberInfos[dimIdx] = cellsetTups.Select(tup => tup[dimIdx]).FirstOrDefault(m => m.Member.Key.Equals(tupMem.Key));
                }
            }

            if (Array.IndexOf(memberInfos, null) > -1)
            {
                // Positions already resolved stay at their default value, so ConvertMissingTuple
                // skips them and creates infos only for the gaps.
                var missingMembers = new TMember[memberInfos.Length];
                for (int i = 0; i < memberInfos.Length; i++)
                {
                    if (memberInfos[i] == null)
                        missingMembers[i] = tuple[i];
                }

                var missingMemberInfos = ConvertMissingTuple(axis, missingMembers, axisMemberProps, missingMemberLookups);
                for (int i = 0; i < memberInfos.Length; i++)
                {
                    if (memberInfos[i] == null)
                        memberInfos[i] = missingMemberInfos[i];
                }
            }
            return memberInfos;
        }

        /// <summary>
        /// Fills one system property by name; names not listed in the switch add nothing.
        /// </summary>
        void AddSystemProp(PropertyCollection props, string propUn, string propName, string hierUn, TMember tupMem, string lvlUn)
        {
            switch (propName)
            {
                case "MEMBER_UNIQUE_NAME":
                    if (Convertor.IsCalculation(tupMem.Key, out _))
                    {
                        // The MDX version strips the unique name of spaces.
                        props[propUn] = Convertor.Accessor.FixMemberName((string)tupMem.Caption, (string)hierUn);
                    }
                    else
                    {
                        props[propUn] = Convertor.GetUniqueNameFromMember(hierUn, tupMem);
                    }                   
                    break;
                case "PARENT_UNIQUE_NAME":
                    // The parent is named only when it is a TMember; otherwise the property is set
                    // to null.
                    props[propUn] = tupMem.Parent is TMember ? Convertor.GetUniqueNameFromMember(hierUn, (TMember)tupMem.Parent) : null;
                    break;
                case "MEMBER_KEY":
                    // Key and level number are stored both as invariant-culture text and as the
                    // raw value.
                    props.Set(propUn, tupMem.Key is IFormattable key ? key.ToString(null, CultureInfo.InvariantCulture) : tupMem.Key?.ToString(), tupMem.Key);
                    break;
                case "MEMBER_NAME":
                    props[propUn] = tupMem.Name;
                    break;
                case "MEMBER_CAPTION":
                    props[propUn] = tupMem.Caption;
                    break;
                case "LEVEL_UNIQUE_NAME":
                    props[propUn] = lvlUn;
                    break;
                case "LEVEL_NUMBER":
                    var levelNo = tupMem.LevelNumber.ToString(CultureInfo.InvariantCulture);
                    props.Set(propUn, levelNo, tupMem.LevelNumber);
                    break;
            }
        }
    }

    /// <summary>
    /// Marker values for axis coordinates; both are negative, so they can never clash with a real
    /// cellset index, which starts at 0.
    /// </summary>
    class CalculationReader
    {
        internal const int CellsetTuple_Missing = -1;
        internal const int CellsetTuple_Calculated = -2;
    }

}
