/*
 * Turns one report axis into the member tuples a multidimensional query sends and the tuples a
 * result shows. An axis works in one of two modes: with dimension selections, work goes to one
 * DimensionConvertor per dimension; otherwise the axis is a tuple array, a list of tuple sets, a
 * session named set or an empty set, and is resolved here into tuple lists and per-hierarchy
 * member sets. On a tuple axis, ResolveSelectionsWithoutData must run before the query-side
 * properties, because Dimensionality and MembersForQuery throw until it has filled the query
 * collections. After data arrives, GetTuples builds the visible tuples by applying set functions,
 * excluded-tuple specs and, for non-empty axes, a cell check across the other axes' cached tuple
 * indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using TalmeVio.Collections;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
    internal class AxisConvertor<TMember, TKey> : ConvertorBase<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Built on first use by GetAxisDrills: one key set per hierarchy of a tuple axis, in
        /// Dimensionality order, holding the keys of drilled members.
        /// </summary>
        private HashSet<TKey>[] _axisDrills;
        /// <summary>
        /// Built on first use by GetDimensionDrills: one key set per DimensionConvertor, in the
        /// same order as DimensionConvertors.
        /// </summary>
        private HashSet<TKey>[] _dimensionDrills;

        // Created during query phase
        private (string Dimension, HashSet<TMember> Members)[] _axisMembersByHierarchyForQuery;
        /// <summary>
        /// Tuples in axis order as resolved from the report; set by whichever resolver
        /// ResolveTuples picks, or by its empty-set branch.
        /// </summary>
        private List<TMember[]> _axisTuplesForQuery;
        // Data may be added to tuples after retrieval (drilldown)
        private (string Dimension, HashSet<TMember> Members)[] _axisMembersByHierarchy;
        /// <summary>
        /// Either the same list as _axisTuplesForQuery or a copy of it; AddAxisDrills inserts child
        /// tuples here, so only a copied list keeps the query list as it was.
        /// </summary>
        private List<TMember[]> _axisTuples;

        /// <summary>
        /// Cache for GetTuplesWithSets; once set, later calls return it whatever cellset they pass.
        /// </summary>
        private IEnumerable<TMember[]>  _tuplesWithSets;
        /// <summary>
        /// Cache for GetTupleIndexes, aligned position by position with _tuplesWithSets.
        /// </summary>
        private IEnumerable<int>        _tuplesWithSetsIndexes;

        internal Axis Axis { get; private set; }
        internal AxisSetFunctionConvertor<TMember, TKey> SetFunctions { get; private set; }
        /// <summary>
        /// Set if Axis.UsingDimensionSelection == true
        /// </summary>
        internal List<DimensionConvertor<TMember, TKey>> DimensionConvertors { get; private set; } = new List<DimensionConvertor<TMember, TKey>>();

        /// <summary>
        /// SetFunctions is built before AttachChildren, which can throw NotImplementedException for
        /// an axis shape that none of the resolvers below handles.
        /// </summary>
        public AxisConvertor(ReportToTupleQueryConvertor<TMember, TKey> convertor, Axis axis) : base(convertor)
        {
            Axis = axis;
            SetFunctions = new AxisSetFunctionConvertor<TMember, TKey>( _convertor, axis, axis.SetFunctions );
            AttachChildren();
        }

        /// <summary>
        /// For dimension-selection axes, creates one DimensionConvertor per entry of
        /// Axis.Dimensions, and every per-dimension array built later from DimensionConvertors
        /// (drills, members, set functions) follows that order. For other axes it only checks up
        /// front that ResolveTuples will find a shape it supports.
        /// </summary>
        private void AttachChildren()
        {
            if (Axis.UsingDimensionSelections)
            {
                foreach (var d in Axis.Dimensions)
                {
                    DimensionConvertors.Add( new DimensionConvertor<TMember, TKey>( _convertor, d ) );
                }
            }
            else if (GetAxisTupleArray() is null && GetAxisTupleSets() is null && GetNamedSet() is null && IsEmptySet() == false)
            {
                // The four checks mirror ResolveTuples: a tuple array, selections that are all
                // tuple sets, a named set, or an MDX override that is an empty set.
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// True only when the MDX override, with all white space removed, is exactly an empty set
        /// literal, so "{ }" counts as well; a missing override gives false.
        /// </summary>
        private bool IsEmptySet()
        {
            string mdx = Axis.MdxOverride?.Value;
            if (mdx != null && mdx.RemoveWhiteSpace() == "{}")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first selection of the first member set is looked at; an empty member set list
        /// or selection list gives null.
        /// </summary>
        private TupleArray GetAxisTupleArray() => Axis.MemberSets.FirstOrDefault()?.MemberSelections?.FirstOrDefault()?.Item as TupleArray;

        /// <summary>
        /// Returns null unless every selection in the first member set is a TupleSet. An empty
        /// selection list passes the count check and returns an empty array, which
        /// ResolveTupleSetsMembers turns into an axis with no tuples.
        /// </summary>
        private IList<TupleSet> GetAxisTupleSets()
        {
            var memberSelections = Axis.MemberSets.FirstOrDefault()?.MemberSelections;
            if (memberSelections is null)
            {
                return null;
            }
            var sets = memberSelections.Select(sel => sel.Item).OfType<TupleSet>().ToArray();
            // If not all are tuple sets
            if (sets.Length != memberSelections.Count)
            {
                return null;
            }
            return sets;
        }

        /// <summary>
        /// Like GetAxisTupleArray, only the first selection of the first member set is checked.
        /// </summary>
        private NamedSet GetNamedSet() => Axis.MemberSets.FirstOrDefault()?.MemberSelections?.FirstOrDefault()?.Item as NamedSet;

        /// <summary>
        /// On a tuple axis this throws before ResolveSelectionsWithoutData, because Dimensionality
        /// does.
        /// </summary>
        public bool IsUsed => Dimensionality.Any();

        /// <summary>
        /// Hierarchy names in tuple-position order: dimension unique names for dimension-selection
        /// axes, otherwise the hierarchies resolved from the tuple source.
        /// </summary>
        public IEnumerable<string> Dimensionality
        {
            get
            {
                if (Axis.UsingDimensionSelections)
                {
                    return DimensionConvertors.Select(dim => dim.Dimension.UniqueName);
                }
                if (_axisMembersByHierarchyForQuery != null)
                {
                    return _axisMembersByHierarchyForQuery.Select(pair => pair.Dimension);
                }
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Members sent to the query. On tuple axes these are the query-phase sets; when
        /// ResolveAxisSelectionsWithoutData copied them, drill children added later appear only in
        /// MembersForResults.
        /// </summary>
        public IEnumerable<(string dimension, IEnumerable<TMember> members)> MembersForQuery
        {
            get
            {
                if (Axis.UsingDimensionSelections)
                {
                    return DimensionConvertors.Select( dim => (dim.Dimension.UniqueName, dim.MembersForQuery) );
                }
                if (_axisMembersByHierarchyForQuery != null)
                {
                    return _axisMembersByHierarchyForQuery.Select(axDim => { var (d, m) = axDim; return (d, (IEnumerable<TMember>)m); });
                }
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Members the results use; on tuple axes this can include child members that
        /// IterateChildren added for drilled members.
        /// </summary>
        public IEnumerable<(string dimension, IEnumerable<TMember> members)> MembersForResults
        {
            get
            {
                if (Axis.UsingDimensionSelections)
                {
                    return DimensionConvertors.Select( dim => (dim.Dimension.UniqueName, dim.MembersForResults) );
                }
                if (_axisMembersByHierarchy != null)
                {
                    return _axisMembersByHierarchy.Select(axDim => { var (d, m) = axDim; return (d, (IEnumerable<TMember>)m); });
                }
                throw new NotImplementedException();
            }
        }

        public bool UseTuplesForQuery
        {
            get
            {
                // True only for tuple axes on a data source that supports tuple sets on axes;
                // TuplesForQuery and TuplesForResults throw in every other case.
                return (Axis.UsingDimensionSelections == false) && _convertor.SupportsTupleSetOnAxes == true;
            }
        }

        public IEnumerable<TMember[]> TuplesForQuery
        {
            get
            {
                if (Axis.UsingDimensionSelections)
                {
                    throw new InvalidOperationException();
                }
                if (_convertor.SupportsTupleSetOnAxes == false)
                {
                    throw new NotImplementedException("Data source does not support TupleSetOnAxes.");
                }
                // Returns the field itself, so callers share the list rather than getting a copy.
                return _axisTuplesForQuery;
            }
        }

        public IEnumerable<TMember[]> TuplesForResults
        {
            get
            {
                if (Axis.UsingDimensionSelections)
                {
                    throw new InvalidOperationException();
                }
                if (_convertor.SupportsTupleSetOnAxes == false)
                {
                    throw new NotImplementedException("Data source does not support TupleSetOnAxes.");
                }
                // Includes the children that AddAxisDrills inserted next to drilled parents.
                return _axisTuples;
            }
        }

        public IEnumerable<IEnumerable<SetFunction>> SetFunctionsForQuery
        {
            get
            {
                // Only DimensionConvertor supports set functions.
                if (Axis.UsingDimensionSelections)
                {
                    return DimensionConvertors.Select( dim => dim.SetFunctionsForQuery );
                }
                // Tuple axes give an empty sequence rather than throwing.
                return Enumerable.Empty<IEnumerable<SetFunction>>();
            }
        }

        /// <summary>
        /// Resolves the axis before any data is read. On tuple axes the order matters:
        /// ResolveAxisSelectionsWithoutData fills _axisTuples, which AddAxisDrills walks, and the
        /// member sets whose hierarchy names GetAxisDrills reads through Dimensionality.
        /// </summary>
        public void ResolveSelectionsWithoutData()
        {
            if (Axis.UsingDimensionSelections)
            {
                foreach (var dim in DimensionConvertors)
                {
                    dim.ResolveSelectionsWithoutData();
                }
            }
            else
            {
                ResolveAxisSelectionsWithoutData();
                AddAxisDrills();
            }
        }

        /// <summary>
        /// Returns one key set per axis position in both modes, so callers can index the result the
        /// same way.
        /// </summary>
        internal HashSet<TKey>[] GetDrills()
        {
            if (Axis.UsingDimensionSelections == false)
            {
                return GetAxisDrills();
            }
            return GetDimensionDrills();
        }

        /// <summary>
        /// Built once and then cached. Each distinct drilled member is mapped to its hierarchy by
        /// asking the accessor for its HIERARCHY_UNIQUE_NAME property, and drilled members whose
        /// hierarchy is not on this axis are dropped. Example: with hierarchies [Time, Product], a
        /// drilled Product member adds its key to set 1, while a drilled Customer member is
        /// ignored. It needs Dimensionality, so on tuple axes it only works after ResolveTuples.
        /// </summary>
        internal HashSet<TKey>[] GetAxisDrills()
        {
            if (_axisDrills is null)
            {
                var dims = Dimensionality.ToArray();
                _axisDrills = dims.Select( _ => new HashSet<TKey>( _convertor.KeyEqualityComparer ) ).ToArray();

                var drilledMembers = Axis.GetDistinctDrilledMembers( Report.DrillMode );

                foreach (var dm in drilledMembers)
                {
                    var hicUN = Accessor.GetMemberProp( Connection, dm.UniqueName, "HIERARCHY_UNIQUE_NAME" );
                    int idx = Array.IndexOf( dims, hicUN );

                    if (idx != -1)
                    {
                        _axisDrills[idx].Add( GetKeyFromUniqueName( hicUN, dm.UniqueName ) );
                    }
                }
            }

            return _axisDrills;
        }

        internal HashSet<TKey>[] GetDimensionDrills()
        {
            if (_dimensionDrills is null)
            {
                // Each dimension's drilled members are keyed against that dimension's own unique
                // name, so no hierarchy lookup is needed here.
                _dimensionDrills = DimensionConvertors.Select( dim => dim.Dimension.GetDistinctDrilledMembers( Report.DrillMode ).Select( dm => GetKeyFromUniqueName( dim.Dimension.UniqueName, dm.UniqueName ) ).ToHashSet( _convertor.KeyEqualityComparer ) ).ToArray();
            }
            return _dimensionDrills;
        }

        /// <summary>
        /// Expands drilled members in place by inserting a copy of the tuple for each child, with
        /// only that hierarchy's member swapped. Hierarchies are handled in order, so tuples
        /// inserted for hierarchy 0 are scanned again when hierarchy 1 is processed. Drilled
        /// members with no loaded children are left as they are.
        /// </summary>
        private void AddAxisDrills()
        {
            if (_axisTuples.Count == 0)
            {
                return;
            }

            var drills = GetAxisDrills();

            for (int i = 0; i < drills.Length; i++)
            {
                var dimDrills = drills[i];

                // A hierarchy with no drilled keys cannot change any tuple.
                if (dimDrills.Count == 0)
                {
                    continue;
                }
                
                // Go through tuples backwards
                if (Axis.DrillHierarchyReversed)
                {
                    // Here children go before the parent. InsertRange at t pushes the parent to t
                    // + childCount; adding childCount puts t back on the parent, and the loop's
                    // decrement then visits the last inserted child, so drilled children are
                    // expanded too. Example: a parent at 5 with 3 children: the children land at 5
                    // to 7, the parent moves to 8, t becomes 8, then 7.
                    for (int t = _axisTuples.Count - 1; t >= 0; t--)
                    {
                        var tuple = _axisTuples[t];
                        var mbrAtDim = tuple[i];
                        var key = (TKey)mbrAtDim.Key;
                        if (dimDrills.Contains(key))
                        {
                            if (mbrAtDim.Children?.Count > 0)
                            {
                                _axisTuples.InsertRange(t, IterateChildren(mbrAtDim, _axisTuples[t], i));
                                t += mbrAtDim.Children.Count;
                            }
                        }
                    }
                }
                else
                {
                    // Here children go right after the parent; the loop walks into them because
                    // Count is read again on every pass.
                    for (int t = 0; t < _axisTuples.Count; t++)
                    {
                        var tuple = _axisTuples[t];
                        var mbrAtDim = tuple[i];
                        var key = (TKey)mbrAtDim.Key;
                        if (dimDrills.Contains(key))
                        {
                            if (mbrAtDim.Children?.Count > 0)
                            {
                                // IterateChildren is lazy; InsertRange enumerates it, and that is
                                // also when each child joins the hierarchy's result member set.
                                _axisTuples.InsertRange(t+1, IterateChildren(mbrAtDim, _axisTuples[t], i));
                                // Don't skip added members - may be deeper drills
                            }
                        }
                    }
                }
            }
        }

        private void ResolveAxisSelectionsWithoutData()
        {
            ResolveTuples();

            // We can only remove tuples if we have drills and data.

            bool filterTuples = false;

            // Copies are made only when the source supports drill-down, there is at least one
            // query tuple and at least one drilled key across all hierarchies; otherwise the
            // result collections share the query ones.
            if (_convertor.SupportsDrillDown && _axisTuplesForQuery.Count > 0)
            {
                int drills = GetAxisDrills().Sum( dimDrills => dimDrills.Count );
                if (drills > 0)
                {
                    filterTuples = true;
                }
            }

            if (filterTuples)
            {
                // Create a modifiable list, including members (clone)
                _axisTuples = _axisTuplesForQuery.Select( tup => (TMember[]) tup.Clone() ).ToList();
                // Each member set is rebuilt with its own comparer, so lookups behave the same.
                // The tuple arrays are copied shallowly, and drilling only inserts new arrays, so
                // the query tuples keep their members.
                _axisMembersByHierarchy = _axisMembersByHierarchyForQuery.Select( pair => (pair.Dimension, new HashSet<TMember>( pair.Members, pair.Members.Comparer )) ).ToArray();
            }
            else
            {
                // Direct assign.
                _axisTuples = _axisTuplesForQuery;
                _axisMembersByHierarchy = _axisMembersByHierarchyForQuery;
            }
        }

        /// <summary>
        /// Tries the sources in the same order as the constructor check: tuple array first, then
        /// tuple sets, then named set, then the empty-set override. Each branch that returns has
        /// set _axisTuplesForQuery.
        /// </summary>
        private void ResolveTuples()
        {
            TupleArray tupleArray = GetAxisTupleArray();

            if (tupleArray != null)
            {
                _axisMembersByHierarchyForQuery = ResolveTupleArrayMembers( tupleArray );
                return;
            }

            var tupleSets = GetAxisTupleSets();

            if (tupleSets != null)
            {
                _axisMembersByHierarchyForQuery = ResolveTupleSetsMembers( tupleSets );
                return;
            }

            var namedSet = GetNamedSet();

            if (namedSet != null)
            {
                _axisMembersByHierarchyForQuery = ResolveNamedSetMembers( namedSet );
                return;
            }
            
            // Empty axis.
            if (IsEmptySet())
            {
                _axisMembersByHierarchyForQuery = Array.Empty<(string, HashSet<TMember>)>();
                _axisTuplesForQuery = new List<TMember[]>();
                return;   
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads a two-dimensional array of captions: one array dimension runs over tuples and the
        /// other over hierarchies. A row with an invalid member, or a row that is all blank, is
        /// skipped and its zero-based index is recorded in InvalidTupleIndexes, which is cleared
        /// first so a second resolution keeps no old indexes. Returns each hierarchy paired with
        /// the distinct members used at its position.
        /// </summary>
        private (string Dimension, HashSet<TMember> Members)[] ResolveTupleArrayMembers(TupleArray tupleArray)
        {
            tupleArray.InvalidTupleIndexes.Clear();

            var dims = Accessor.GetSetDimensionality( Connection, tupleArray );
            var dimMems = dims.Select(_=>new HashSet<TMember>(_convertor.MemberEqualityComparer)).ToArray();

            var hierMems = dims.Select( dim => _convertor.GetHierarchyMembers( dim ) ).ToArray();

            _axisTuplesForQuery = new List<TMember[]>();

            var array = tupleArray.Tuples.Value;

            // A mode set on the tuple array wins over the report-wide one.
            CustomSelectionItem.MemberModes validationMode = tupleArray.CustomSelectionItemMemberMode ?? Report.CustomSelectionItemMemberMode;

            int tupleLower, hierLower;
            Func<int, int, string> getStr;

            // Columns orientation puts tuples along array dimension 1 and hierarchies along
            // dimension 0. Example: a 2 by 3 array gives three tuples of two members each, and the
            // caption for hierarchy h of tuple t is array[h, t]. Any other orientation makes rows
            // the tuples.
            if (tupleArray.Orientation == Axes.Columns)
            {
                tupleLower = 1;
                hierLower = 0;
                getStr = ( tup, hier ) => array[hier, tup];
            }
            else
            {
                tupleLower = 0;
                hierLower = 1;
                getStr = ( tup, hier ) => array[tup, hier];
            }

            int tupLowerBound = array.GetLowerBound( tupleLower );
            int tupUpperBound = array.GetUpperBound( tupleLower );
            int hierLowerBound = array.GetLowerBound( hierLower );
            int hierUpperBound = array.GetUpperBound( hierLower );

            // The hierarchy count in the array must equal the set dimensionality the accessor
            // reports, because members are placed by position.
            int hierCount = array.GetLength( hierLower );
            if (hierCount != dims.Length)
            {
                throw new InvalidOperationException( $"Member and Hierarchy counts do not match. Expected {hierCount}, found {dims.Length} ({dims.Join(", ")})." );
            }

            for (int tup = tupLowerBound; tup <= tupUpperBound; tup++)
            {
                // Cancellation is checked on every fifth raw index rather than on every tuple.
                if (tup % 5 == 0)
                {
                    // Check for cancelation on this large loop.
                    this._convertor.CheckCancelled();
                }

                bool valid = true;
                bool hasNotBlank = false;
                TMember[] tuple = new TMember[hierUpperBound - hierLowerBound + 1];

                for (int hier = hierLowerBound; hier <= hierUpperBound; hier++)
                {
                    string cap = getStr( tup, hier );

                    var member = GetTupleMember( hier - hierLowerBound, cap, out bool memberValid, out bool isBlank );

                    if (!memberValid)
                    {
                        valid = false;
                        break;
                    }

                    // Use last tuple's member for a blank cell
                    if (isBlank && hier < hierUpperBound && tupleArray.BlankHandling == CustomSelectionItem.BlankHandling.CopyPrevious && _axisTuplesForQuery.Count > 0)
                    {
                        // CopyPrevious reuses the member at the same position of the last accepted
                        // tuple, except in the last hierarchy, which stays blank and is filled
                        // later with the default member. Example: rows (P, A) then (blank, B)
                        // become (P, A) and (P, B). A copied member does not set hasNotBlank.
                        var lastMbr = _axisTuplesForQuery[_axisTuplesForQuery.Count - 1][hier - hierLowerBound];

                        if (_convertor.IsNull( lastMbr ) == false)
                        {
                            member = lastMbr;
                        }
                    }

                    tuple[hier - hierLowerBound] = member;
                    hasNotBlank = hasNotBlank || (isBlank == false);
                }

                // The recorded index is relative to the array's lower bound.
                if (valid == false || hasNotBlank == false)
                {
                    tupleArray.InvalidTupleIndexes.Add(tup - tupLowerBound);
                }
                else
                {
                    AcceptTuple(tuple);
                }
            }

            // A blank caption is valid and gives default(TMember). A caption that fails to resolve
            // rethrows when the report asks for warnings on invalid members; otherwise it marks
            // the whole row invalid.
            TMember GetTupleMember(int hier, string cap, out bool isValid, out bool isBlank)
            {
                isBlank = cap.IsNullOrEmpty();
                if (isBlank)
                {
                    isValid = true;
                    return default;
                }

                try
                {
                    var member = GetMemberFromCaption( dims[hier], cap, validationMode, hierMems[hier], false );
                    isValid = true;
                    return member;
                }
                catch (MetadataException)
                {
                    if (_convertor.Report.WarnOnInvalidMembers)
                    {
                        throw;
                    }
                    isValid = false;
                    return default;
                }
            }

            // Gets the hierarchy's default member, using the report's default member type when it
            // is set, and maps it to a member by key; throws MetadataException when the key is not
            // among the hierarchy's members.
            TMember GetDefaultTupleMember(int hier)
            {
                string dim = dims[hier];
                string defaultUniqueName = Accessor.GetDefaultMember( Connection, dim, Report.DefaultMemberType?.Value );
                TKey key = GetKeyFromUniqueName( dim, defaultUniqueName );

                if (hierMems[hier].memberLookupByKey.TryGetValue( key, out var member ) == false)
                {
                    throw new MetadataException( "Cannot find the key " + key.ToString() );
                }
                return member;
            }

            // Blank positions get the hierarchy default before the tuple is stored. If a default
            // cannot be found and warnings are off, filling stops at that position and the tuple
            // is kept as it is.
            void AcceptTuple(TMember[] tuple)
            {
                try
                {
                    // Fill blank members with the hierarchy's default member
                    for (int i = 0; i < tuple.Length; i++)
                    {
                        if (_convertor.IsNull( tuple[i] ))
                        {
                            tuple[i] = GetDefaultTupleMember( i );
                        }
                    }
                }
                catch (MetadataException)
                {
                    if (_convertor.Report.WarnOnInvalidMembers)
                    {
                        throw;
                    }
                }

                _axisTuplesForQuery.Add( tuple );

                // Repeats across tuples fold together because each set uses the convertor's member
                // comparer.
                for (int i = 0; i < tuple.Length; i++)
                {
                    dimMems[i].Add( tuple[i] );
                }
            }

            // Pairs are positional: hierarchy i goes with the members found at tuple position i.
            return dims.Zip( dimMems, ( d, m ) => (d, m) ).ToArray();
        }

        /// <summary>
        /// Uses the first set's dimensionality for all sets. Server-calculated members of a set are
        /// created and registered with the convertor before its tuples are read, so a unique name
        /// in a tuple resolves to a calculated member first and only then to a regular member by
        /// key. An empty list of sets gives an axis with no tuples.
        /// </summary>
        private (string Dimension, HashSet<TMember> Members)[] ResolveTupleSetsMembers(IList<TupleSet> tupleSets)
        {
            _axisTuplesForQuery = new List<TMember[]>();

            if (tupleSets.Count == 0)
            {
                return Array.Empty<(string, HashSet<TMember>)>();
            }

            var dims = tupleSets[0].Dimensionality;
            var dimMems = dims.Select( _ => new HashSet<TMember>(_convertor.MemberEqualityComparer) ).ToArray();
            var hierMems = dims.Select( dim => _convertor.GetHierarchyMembers( dim ) ).ToArray();

            var tuples = tupleSets.SelectMany( ts => ts );

            foreach (var tupleSet in tuples)
            {
                // Scoped to one tuple set, so a calculated member's unique name is matched only in
                // the set that declares it.
                var calcDict = new Dictionary<string, TMember>();

                foreach (var item in tupleSet.Selections.OfType<CalculatedMember>())
                {
                    if (item is ServerCalculatedMember scm)
                    {
                        var tuplemember = _convertor.CreateCalculatedMember(scm.Caption);
                        _convertor.RegisterCalculatedMember(tuplemember, scm.Mdx, scm.UniqueName, item.SolveOrder);
                        calcDict[ scm.UniqueName ] = tuplemember;
                    }
                }

                foreach (var tupleArr in tupleSet.GetTuples())
                {
                    var tuplemember = new TMember[tupleArr.Length];

                    for (int i = 0; i < tupleArr.Length; i++)
                    {
                        var str = tupleArr[i];
                        if (calcDict.TryGetValue( str, out var mbr) == false)
                        {
                            var key = GetKeyFromUniqueName( dims[i], str);

                            // Indexer lookup with no catch: unlike the tuple array path, an
                            // unknown key here does not turn into a skipped tuple.
                            mbr = hierMems[i].memberLookupByKey[ key ];
                        }

                        dimMems[i].Add( mbr );
                        tuplemember[i] = mbr;
                    }

                    _axisTuplesForQuery.Add(tuplemember);
                }
            }

            return dims.Zip( dimMems, ( d, m ) => (d, m) ).ToArray();
        }

        /// <summary>
        /// Only a session calculation that is a SessionSet is handled; any other named set ends in
        /// NotImplementedException. Each hierarchy gets a MemberSetConvertor over the first member
        /// set of a newly initialised dimension, and each tuple's members are converted in position
        /// order.
        /// </summary>
        private (string Dimension, HashSet<TMember> Members)[] ResolveNamedSetMembers(NamedSet set)
        {
            if (_convertor.SessionCalculations.TryGetValue( set.UniqueName, out var sessionSet))
            {
                if (sessionSet is SessionSet tupleSet)
                {
                    _axisTuplesForQuery = new List<TMember[]>();

                    string[] dims = _convertor.GetDimensionality( tupleSet );
                    var convertors = dims.Select( d =>
                    {
                        var dim = _convertor.Accessor.InitDimension( Connection, d );
                        var _ = dim.MemberSelections; // Force init.
                        return new MemberSetConvertor<TMember, TKey>( _convertor, dim.MemberSets.First() );
                    } ).ToArray();
                    // These sets use default equality, not the convertor's member comparer.
                    var dimMems = Enumerable.Range( 0, dims.Length ).Select( _ => new HashSet<TMember>() ).ToArray();

                    foreach (var tuple in _convertor.GetSet(tupleSet))
                    {
                        int dimIdx = 0;
                        TMember[] member = new TMember[dims.Length];
                        // The array is added first and filled in place; a position whose converted
                        // member is null stays default and is not added to that hierarchy's set.
                        _axisTuplesForQuery.Add(member);

                        foreach (var mbr in tuple)
                        {
                            if (dimIdx >= dims.Length)
                            {
                                throw new InvalidOperationException("Tuple has too many dimensions.");
                            }

                            var (dim, mb) = convertors[dimIdx].Convert( mbr );

                            if (_convertor.IsNull(mb) == false)
                            {
                                if (dim != dims[dimIdx])
                                {
                                    throw new InvalidOperationException("Invalid dimension, excected "+dims[dimIdx]+", actual "+dim+".");
                                }

                                dimMems[dimIdx].Add( mb );
                                member[dimIdx] = mb;
                            }

                            dimIdx++;
                        }

                        // Last part of tuple doesn't have to be specified.
                        if (dimIdx < dims.Length - 1)
                        {
                            // Exactly one trailing position may be missing: with three hierarchies
                            // a two-member tuple is kept with its last slot default, while a
                            // one-member tuple throws.
                            throw new InvalidOperationException("Tuple has too few dimensions.");
                        }
                    }

                    return dims.Zip( dimMems, ( d, m ) => (d, m) ).ToArray();
                }
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Only dimension-selection axes forward this step, to each DimensionConvertor in order.
        /// </summary>
        public void AfterMembersRetrieved(Cellset<TMember, TKey> cellset)
        {
            if (Axis.UsingDimensionSelections)
            {
                foreach (var dim in DimensionConvertors)
                {
                    dim.AfterMembersRetrieved( cellset );
                }
            }
            else
            {
                // No inter-dimensionaltiy processing
            }
        }

        /// <summary>
        /// Same forwarding as AfterMembersRetrieved, run once cell data is available.
        /// </summary>
        public void AfterDataRetrieved(Cellset<TMember, TKey> cellset)
        {
            if (Axis.UsingDimensionSelections)
            {
                foreach (var dim in DimensionConvertors)
                {
                    dim.AfterDataRetrieved( cellset );
                }
            }
            else
            {
                // No inter-dimensionaltiy processing
            }
        }

        #region Visual Result Cellset

        /// <summary>
        /// Base tuples with set functions applied are cached; removing excluded tuples and the
        /// non-empty filter are lazy and run again on each enumeration.
        /// </summary>
        public IEnumerable<TMember[]> GetTuples(Cellset<TMember, TKey> cellset)
        {
            var tuples = GetTuplesWithSets(cellset);
            tuples = ApplyExcludedTuples(tuples);
            if (Axis.NonEmpty)
            {
                tuples = NonEmpty(tuples, cellset);
            }
            return tuples;
        }

        private IEnumerable<TMember[]> ApplyExcludedTuples(IEnumerable<TMember[]> tuples)
        {
            // When no exclusion specs exist for this axis ID, the tuples pass through unchanged.
            var specs = _convertor.GetExcludedTupleSpecsForAxis(Axis.ID);
            if (specs.Count == 0)
            {
                return tuples;
            }

            return tuples.Where(tup => MatchesAnyExclusion(tup, specs) == false);
        }

        /// <summary>
        /// A spec matches when, at every axis position it names, the tuple has a non-null member
        /// whose key is in that position's key set. Example: positions [0, 2] with keys {A} and {X,
        /// Y} match (A, B, X) but not (A, B, Z). A position outside the tuple fails the spec, and a
        /// spec that names no positions matches every tuple.
        /// </summary>
        private bool MatchesAnyExclusion(TMember[] tuple, IReadOnlyList<ReportToTupleQueryConvertor<TMember, TKey>.ExcludedTupleSpec> specs)
        {
            for (int s = 0; s < specs.Count; s++)
            {
                var spec = specs[s];
                bool matched = true;

                for (int i = 0; i < spec.AxisPositions.Length; i++)
                {
                    int ordinal = spec.AxisPositions[i];
                    if (ordinal < 0 || ordinal >= tuple.Length)
                    {
                        matched = false;
                        break;
                    }

                    var member = tuple[ordinal];
                    if (_convertor.IsNull(member) || spec.KeysByPosition[i].Contains(member.Key) == false)
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computed once and stored as an array, so set functions run a single time and
        /// GetTupleIndexes can line its indexes up with the same tuple order.
        /// </summary>
        private IEnumerable<TMember[]> GetTuplesWithSets(Cellset<TMember, TKey> cellset)
        {
            if (_tuplesWithSets != null)
            {
                return _tuplesWithSets;
            }

            var tuples = GetTuplesWithoutSets(cellset);

            tuples = SetFunctions.ApplySetFunctions(tuples);

            _tuplesWithSets = tuples.ToArray();

            return _tuplesWithSets;
        }

        /// <summary>
        /// Dimension-selection axes normally generate combinations from each dimension's
        /// GetMembers. On non-empty axes with several dimensions, trailing dimensions may instead
        /// come from the tuples present in the cellset. Tuple axes return their result tuples,
        /// including drill children.
        /// </summary>
        private IEnumerable<TMember[]> GetTuplesWithoutSets(Cellset<TMember, TKey> cellset)
        {
            if (Axis.UsingDimensionSelections)
            {
                if (Axis.NonEmpty == true && DimensionConvertors.Count > 1)
                {
                    // lastSimpleDim is one past the last dimension that cannot resolve without
                    // data, or 0 when all can. Example: with four dimensions and only index 1
                    // needing data it is 2, so dimensions 2 and 3 come from the cellset; if index
                    // 2 or 3 needs data it becomes 3 or 4, the test fails and plain generation is
                    // used.
                    int lastSimpleDim = DimensionConvertors.FindLastIndex( d => d.CanResolveWithoutData == false ) + 1;

                    if (lastSimpleDim < DimensionConvertors.Count - 1)
                    {
                        return GetTuplesWithoutSetsUsingCellsetTuples( cellset, lastSimpleDim );
                    }
                }

                return SetExtenstions.Generate(
                    DimensionConvertors.Select( dim => new Func<TMember[], IEnumerable<TMember>>( outer => dim.GetMembers( outer ) ) ).ToArray() );
            }
            else
            {
                return _axisTuples;
            }
        }

        /// <summary>
        /// Keeps dimensions 0 to lastSimpleDim - 1 as generated combinations and takes the trailing
        /// dimensions from cellset tuples. Only trailing combinations whose members all appear in
        /// each trailing dimension's own member list are kept, once each, ordered by where those
        /// members sit in the lists; the two parts are then crossjoined into full tuples.
        /// </summary>
        private IEnumerable<TMember[]> GetTuplesWithoutSetsUsingCellsetTuples(Cellset<TMember, TKey> cellset, int lastSimpleDim)
        {
            bool hasRepeatedMembers = false;
            // Evaluate lookups as needed.
            var dimLookups = DimensionConvertors.Skip( lastSimpleDim ).Select( d =>
            {
                // Maps each member to the group of (member, position) pairs where it occurs in the
                // dimension's member list; a group with more than one entry marks a repeated
                // member. ToArray runs every lambda at once, so hasRepeatedMembers is final before
                // it is tested.
                var dict = d.GetMembers( null ).Select( ( mem, idx ) => (mem, idx) ).GroupBy(pair => pair.mem, _convertor.MemberEqualityComparer).ToDictionary(
                    grp => grp.Key, 
                    grp =>
                    {
                        hasRepeatedMembers |= grp.Count() > 1;
                        return grp;
                    }, _convertor.MemberEqualityComparer );

                return dict;
            } ).ToArray();

            // With lastSimpleDim 0 the whole cellset tuple is used; otherwise an ArraySegment
            // views the trailing part starting at lastSimpleDim without copying it.
            IEnumerable<IList<MemberInfo<TMember>>> cellsetTuples = lastSimpleDim == 0 ? cellset.AxisTuples[Axis.GetAxisPosition(Axis.ID)] :
                                     cellset.AxisTuples[Axis.GetAxisPosition(Axis.ID)].Select( tup => (IList<MemberInfo<TMember>>)new ArraySegment<MemberInfo<TMember>>( tup, lastSimpleDim, dimLookups.Length ) );

            // Distinct uses the convertor's member-info list comparer, so a trailing combination
            // that appears in several cellset tuples is kept once.
            cellsetTuples = cellsetTuples.Where(tuple => 
            {
                for (int i = 0; i < tuple.Count; i++)
                {
                    if (dimLookups[i].ContainsKey( tuple[i].Member ) == false)
                    {
                        return false;
                    }
                }
                return true;
            } ).Distinct(_convertor.MemberInfoListEqualityComparer);

            IEnumerable<IList<MemberInfo<TMember>>> sortedTuples;

            // With repeated members a tuple is emitted once per combination of positions, so it
            // appears at every place its members occur; otherwise one sort key per dimension is
            // enough.
            if (hasRepeatedMembers)
            {
                sortedTuples = SortByMultipleIndexes( cellsetTuples, dimLookups );
            }
            else
            {
                sortedTuples = SortByFirstIndex( cellsetTuples, dimLookups );
            }

            var tuples = sortedTuples.Select( t =>
            {
                var tup = new TMember[t.Count];
                for (int i = 0; i < tup.Length; i++)
                {
                    tup[i] = t[i].Member;
                }
                return tup;
            } );

            if (lastSimpleDim == 0)
            {
                return tuples;
            }
            else
            {
                // Leading dimensions are generated with canReturnEmpty set, and the crossjoin
                // pairs each leading combination with every sorted trailing tuple.
                var SimpleDimensions = SetExtenstions.Generate(
                    DimensionConvertors.Take( lastSimpleDim ).Select( dim => new Func<TMember[], IEnumerable<TMember>>( outer => dim.GetMembers( outer ) ) ).ToArray(), canReturnEmpty: true);

                return SetExtenstions.Crossjoin( new[] { SimpleDimensions, tuples }, canReturnEmpty: true ).Select( combination =>
                {
                    var a = combination[0];
                    var b = combination[1];

                    // Example: with lastSimpleDim 2 and a trailing tuple of two members the result
                    // is a[0], a[1], b[0], b[1].
                    var member = new TMember[ a.Length + b.Length ];
                    Array.Copy( a, member, lastSimpleDim ); // Copy the simple dimension members into start of tuple
                    Array.Copy( b, 0, member, lastSimpleDim, b.Length ); // And cellset member-combos onto end of tuple

                    return member;
                } );
            }
        }

        /// <summary>
        /// Orders by the position of each member's first occurrence in its dimension's list,
        /// dimension 0 first. The -1 fallback would sort a missing member first, but the earlier
        /// filter keeps only tuples whose members are present.
        /// </summary>
        private static IEnumerable<IList<MemberInfo<TMember>>> SortByFirstIndex(IEnumerable<IList<MemberInfo<TMember>>> cellsetTuples, Dictionary<TMember, IGrouping<TMember, (TMember, int)>>[] dimLookups)
        {
            var sortedTuples = cellsetTuples.OrderBy( tup => dimLookups[ 0 ].TryGetValue( tup[ 0 ].Member, out var pair ) ? pair.First().Item2 : -1 );

            for (int lookupIdx = 1; lookupIdx < dimLookups.Length; lookupIdx++)
            {
                // Copied because the lambda runs lazily after the loop ends; capturing lookupIdx
                // directly would see its final value.
                int ii = lookupIdx;
                sortedTuples = sortedTuples.ThenBy( tup => dimLookups[ ii ].TryGetValue( tup[ ii ].Member, out var pair ) ? pair.First().Item2 : -1 );
            }

            return sortedTuples;
        }

        /// <summary>
        /// Expands each tuple into one entry per combination of member positions, sorts on those
        /// positions dimension by dimension, then drops the positions.
        /// </summary>
        private static IEnumerable<IList<MemberInfo<TMember>>> SortByMultipleIndexes(IEnumerable<IList<MemberInfo<TMember>>> cellsetTuples, Dictionary<TMember, IGrouping<TMember, (TMember, int)>>[] dimLookups)
        {
            var sortedTuples = cellsetTuples.SelectMany( tup => GetTupleAndIndexes(tup, dimLookups) ).OrderBy( pair => pair.Item2[ 0 ] );

            for (int lookupIdx = 1; lookupIdx < dimLookups.Length; lookupIdx++)
            {
                int ii = lookupIdx;
                sortedTuples = sortedTuples.ThenBy( pair => pair.Item2[ ii ] );
            }

            return sortedTuples.Select( pair => pair.Item1 );
        }

        /// <summary>
        /// Example: if the dimension 0 member sits at positions 1 and 4 of its list and the
        /// dimension 1 member at position 2, this yields [1, 2] and [4, 2], so the tuple is emitted
        /// twice. A member missing from its lookup adds a single -1.
        /// </summary>
        private static IEnumerable<(IList<MemberInfo<TMember>> Tuple, int[] Indexes)> GetTupleAndIndexes(IList<MemberInfo<TMember>> tuple, Dictionary<TMember, IGrouping<TMember, (TMember, int)>>[] dimLookups)
        {
            return SetExtenstions.Crossjoin( tuple.Select( ( tup, dimIdx ) => dimLookups[ dimIdx ].TryGetValue( tup.Member, out var grp ) ? grp.Select( pair => pair.Item2 ) : new int[] { -1 } ).ToArray(), canReturnEmpty: false ).
                Select( idxs => (tuple, idxs) );
        }

        /// <summary>
        /// Cached per axis and called by the other axes' NonEmpty. Each tuple maps to its index in
        /// this axis's cellset lookup, or to -2 when it is absent but holds a calculated member, or
        /// to -1 when it is absent otherwise.
        /// </summary>
        private IEnumerable<int> GetTupleIndexes(Cellset<TMember, TKey> cellset)
        {
            if (_tuplesWithSetsIndexes != null)
            {
                return _tuplesWithSetsIndexes;
            }

            int axPos = Axis.GetAxisPosition(Axis.ID);
            var axTupLookup = cellset.AxisTupleLookup[axPos];

            var tuples = GetTuplesWithSets(cellset);
            // Find index of tuple, or handle calculations.
            _tuplesWithSetsIndexes = tuples.Select(tup =>
            {
                if (axTupLookup.TryGetValue( tup, out int idx ) == false)
                {
                    // Check for calculated member tuple.
                    if (tup.Any( mem => _convertor.Calculations.ContainsKey( mem ) ))
                    {
                        return -2; // Calculated tuple.
                    }
                    else
                    {
                        return -1; // 'Missing' tuple (not found in cellset)
                    }
                }
                return idx;
            } ).ToArray();

            return _tuplesWithSetsIndexes;
        }

        /// <summary>
        /// A tuple found in this axis's cellset lookup is kept as soon as one cell that pairs its
        /// index with a combination of the other axes' tuple indexes is non-empty. A tuple that is
        /// not in the cellset is kept only if it holds a calculated member, since there is no cell
        /// to test.
        /// </summary>
        private IEnumerable<TMember[]> NonEmpty(IEnumerable<TMember[]> tuples, Cellset<TMember, TKey> cellset)
        {
            int[] totalSizes = QueryReaderHandler.GetTotalSizes(cellset.AxesSizes);
            int axPos = Axis.GetAxisPosition(Axis.ID);
            // This axis's slot starts as null and is set for each tuple below; the other slots
            // hold the cached index lists from GetTupleIndexes, which may make the other axes
            // build their tuples.
            var axisPosEnumerators = cellset.AxesSizes.Select((sz, idx) => (idx != axPos) ? _convertor.ReportConvertor.Axes[idx].GetTupleIndexes(cellset) : null).ToArray(); // may be slow for dimension.

            foreach (var tup in tuples)
            {
                if (cellset.AxisTupleLookup[axPos].TryGetValue(tup, out int axIndex) == false)
                {
                    if (tup.Any( mem => _convertor.Calculations.ContainsKey( mem ) ))
                    {
                        yield return tup; // Iterate calculations and yeild.
                    }
                    continue;
                }
                
                // Only this axis is pinned, and the same array is overwritten for each tuple.
                axisPosEnumerators[axPos] = new[] { axIndex };

                foreach (var indices in axisPosEnumerators.IterateCells())
                {
                    // A combination with a missing tuple on another axis has no cell; a calculated
                    // tuple cannot be checked, so it keeps the tuple.
                    if (indices.Contains(-1))
                    {
                        continue;
                    }
                    if (indices.Contains(-2))
                    {
                        yield return tup;
                        break;
                    }

                    int ordinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(totalSizes, indices);
                    var cell = cellset.GetCellData(ordinal);
                    if (_convertor.IsEmpty(cell) == false)
                    {
                        yield return tup;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Yields one copy of the tuple per child, changing only position hierIdx, and adds each
        /// child to that hierarchy's result member set as it is yielded. Example: (P, S) drilled at
        /// position 0 into children C1 and C2 yields (C1, S) and (C2, S).
        /// </summary>
        private IEnumerable<TMember[]> IterateChildren(TMember mem, TMember[] tuple, int hierIdx)
        {
            var children = mem.Children as IEnumerable<TMember>;
            // The original data source member may not have children loaded, but we still need to add the child members of our MDX.
            var requestMembers = _axisMembersByHierarchy[hierIdx].Members;
            foreach (var child in children)
            {
                // Add specified member
                requestMembers.Add(child);
                // Clone tuple
                var clone = new TMember[ tuple.Length ];
                Array.Copy( tuple, clone, tuple.Length );
                // Change appropriate member
                clone[hierIdx] = child;

                yield return clone;
            }
        }

        #endregion
    }
}
