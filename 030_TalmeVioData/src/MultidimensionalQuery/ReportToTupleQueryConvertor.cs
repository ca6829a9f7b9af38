/*
 * Turns a Report into a TupleQuery that a back end can run, runs it, and passes the cells through
 * client-side calculations before they reach a QueryReaderHandler. Derived classes supply member
 * lookup, key parsing, unique-name formatting and capability flags, while this class resolves user
 * names, registers calculations and builds the query. Calculations live in one shared store
 * (_calcStore), which holds MDX and aggregate calculations evaluated on the client and native ones
 * evaluated by the source. Several caches (hierarchy members, navigators, unique names, slice
 * members, aggregates) live for the convertor's lifetime. The constructor loads calculations,
 * Convert or ExecuteQueryReader must run ConvertAxes before anything needing ReportConvertor or
 * _cellset, and any dimension moves made on the Report are undone in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery.CalculationReaders;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.MultidimensionalQuery.Convertors;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Logging;
using TalmeVio.Xml.Serialization;
using CalculatedMember = TalmeVio.Data.ReportDefinition.CalculatedMember;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using TalmeVio.Data.Mdx;

namespace TalmeVio.Data.MultidimensionalQuery
{
    /// <summary>
    /// Generic over the member type and its key type; dictionaries keyed by members or keys use the
    /// comparers built in InitComparers rather than the types' own equality.
    /// </summary>
    public abstract class ReportToTupleQueryConvertor<TMember, TKey> : IReportToTupleQueryConvertor
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Set by Cancel and only read by CheckCancelled, so a cancel takes effect at the next
        /// place that calls CheckCancelled, never in the middle of a step.
        /// </summary>
        bool _cancelled;

        /// <summary>
        /// Maps a session member's cubeless calculated unique name to the member created for it, so
        /// each session member is created and registered at most once per convertor; built in
        /// PopulateCalculations with the case-insensitive unique-name comparer.
        /// </summary>
        Dictionary<string, TMember> _registeredSessionCalculations;

        /// <summary>
        /// The current result cellset; ExecuteQueryReader replaces it step by step (retrieve, fix
        /// up, pivot, slice-reduce, calculate), and the aggregate methods read whatever it holds at
        /// the time.
        /// </summary>
        Cellset<TMember, TKey> _cellset;
        /// <summary>
        /// Holds the cellset that still has the extra axis of moved filter dimensions, kept before
        /// SliceReducer collapses _cellset to the filter slice; it stays null when no dimensions
        /// were moved and is handed to ExecuteCalculations as is.
        /// </summary>
        Cellset<TMember, TKey> _cellsetWithCalculationAxis;

        /// <summary>
        /// Every calculation property reads through this field, so GetSliceMembers can swap in a
        /// clone for a while and registrations made then land in the clone and vanish when the
        /// original is put back.
        /// </summary>
        QueryCalcs _calcStore;

        /// <summary>
        /// The five unique-name tables are filled together on first access to any of them and never
        /// refreshed afterwards.
        /// </summary>
        bool _uniqueNamesPopulated;
        Dictionary<string, string> _dimensionUniqueNames;
        Dictionary<string, string> _hierarchyUniqueNames;
        Dictionary<string, string> _levelUniqueNames;
        Dictionary<string, string> _namedSetUniqueNames;
        Dictionary<string, string> _nonMemberUniqueNames;

        /// <summary>
        /// Setup order matters: comparers first, then the calculation store that needs them, then
        /// NativeCalculationUniqueNames, and only then PopulateCalculations, which registers into
        /// both.
        /// </summary>
        public ReportToTupleQueryConvertor(IDataAccessor accessor, Report rep, ITalmeVioLogger logger = null)
        {
            // A null logger falls back to the one registered with the service provider, so Logger
            // is set from here on whenever the provider can supply one.
            Logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            Accessor = accessor;
            Report = rep;

            // Aggregate caches: by dimension unique name, then slice members, then outer-member
            // prefix, then member; and by axis, then slice members, then axis tuple. The inner
            // levels use the member-array comparer.
            _cachedDimensionAggregates = new Dictionary<string, Dictionary<TMember[], Dictionary<TMember[], Dictionary<TMember, object>>>>();
            _cachedAxisAggregates = new Dictionary<Axes, Dictionary<TMember[], Dictionary<TMember[], object>>>();

            // Must come before QueryCalcs is built, because the store's dictionaries take
            // KeyEqualityComparer and MemberEqualityComparer.
            InitComparers();
            _calcStore = new QueryCalcs(KeyEqualityComparer, MemberEqualityComparer);
            NativeCalculationUniqueNames = new Dictionary<string, TKey>();
            // PopulateCalculations calls the abstract CreateCalculatedMember while the base
            // constructor is running, so a derived override runs before its own constructor body
            // has.
            PopulateCalculations();
        }

        /// <summary>
        /// Records each dimension ConvertAxes moved onto the extra calculation axis, with the axis
        /// it came from, so ResetMovedDimensions can move the Report's dimension back; null when
        /// nothing was moved.
        /// </summary>
        List<(string dimUn, Axes axis)> _movedDimensions;

        /// <summary>
        /// Returns filter dimension names in the same order as AllFilters and AggregatedFilters:
        /// report filters first, then dimensions appended by CheckUnusedForCalculations, which adds
        /// to both lists in the same step. Needs ReportConvertor to be set.
        /// </summary>
        internal string[] GetFilterDimensionality()
        {
            IEnumerable<string> filtDims = ReportConvertor.Filters.Select(f => f.Dimension.UniqueName);
            if (_addedFilterDimensions != null)
                filtDims = filtDims.Concat(_addedFilterDimensions.Select(x => x.UniqueName));

            return filtDims.ToArray();
        }

        /// <summary>
        /// Dimensions that had no place in the report but that calculations reference;
        /// CheckUnusedForCalculations puts them on the filter axis and adds them here.
        /// </summary>
        List<Dimension> _addedFilterDimensions;
        /// <summary>
        /// Hierarchy part used to build unique names for MDX colon definitions, and searched last
        /// when a user name cannot be matched to anything else.
        /// </summary>
        internal const string DummyDimUn = "[XL3MdxColonDefs]";

        /// <summary>
        /// Called at most once per hierarchy name, through the cache in GetHierarchyMembers.
        /// </summary>
        protected abstract HierarchyMembers<TMember, TKey> RetrieveHierarchyMembers(string hierarchy);

        protected internal virtual IComparer<TMember> GetNaturalOrderComparer(string hierarchy)
        {
            return MemberHierarchizeOrderComparer<TMember, TKey>.Instance;
        }

        /// <summary>
        /// The cache uses the default string comparer, so names that differ only in case are
        /// fetched and stored as separate entries.
        /// </summary>
        protected internal HierarchyMembers<TMember, TKey> GetHierarchyMembers(string hierarchy)
        {
            if (!_hierMems.TryGetValue(hierarchy, out var hiermems))
            {
                hiermems = RetrieveHierarchyMembers(hierarchy);
                _hierMems[hierarchy] = hiermems;
            }
            return hiermems;
        }

        /// <summary>
        /// Navigators are cached per (hierarchy, addCalculatedMembers) pair, so one hierarchy can
        /// have a plain navigator and one with calculations side by side.
        /// </summary>
        protected internal HierarchyMembersNavigator<TMember, TKey> GetHierarchyMemberNavigator(string hierarchy, bool addCalculatedMembers)
        {
            if (!_hierMemNavs.TryGetValue((hierarchy, addCalculatedMembers), out var hiermemnav))
            {
                HierarchyMembers<TMember, TKey> hiermems = GetHierarchyMembers(hierarchy);
                if (addCalculatedMembers)
                {
                    // Picks the session members for this hierarchy by exact, case-sensitive string
                    // equality; EnsureSessionCalculationIsRegistered registers each one as a side
                    // effect.
                    IEnumerable<SessionMember> stateSessMems = SessionCalculations.Values.OfType<SessionMember>().Where(sm => sm.HierarchyUniqueName == hierarchy);
                    hiermemnav = CreateHierarchyMemberNavWithCalculations(hiermems, stateSessMems);
                }
                else
                {
                    hiermemnav = new HierarchyMembersNavigator<TMember, TKey>(hiermems);
                }
                _hierMemNavs[(hierarchy, addCalculatedMembers)] = hiermemnav;
            }
            return hiermemnav;
        }

        /// <summary>
        /// Groups the session calculations by parent: members with a parent are attached under it,
        /// the rest become extra root members of the hierarchy.
        /// </summary>
        private HierarchyMembersNavigator<TMember, TKey> CreateHierarchyMemberNavWithCalculations(HierarchyMembers<TMember, TKey> hiermems, IEnumerable<SessionMember> sessMems)
        {
            var rootCalcs = new List<TMember>();
            Dictionary<TMember, List<TMember>> childCalcs = new Dictionary<TMember, List<TMember>>(MemberEqualityComparer);

            foreach (var sessmem in sessMems)
            {
                try
                {
                    // Registers the calculation in the current store if it is not there yet, so
                    // building a navigator also makes these members usable as calculations.
                    TMember memcalc = EnsureSessionCalculationIsRegistered(sessmem);

                    // A calculated member whose Parent is not a TMember, for example because no
                    // parent was found, is treated as a root calculation.
                    if (memcalc.Parent is TMember parMem)
                    {
                        if (!childCalcs.TryGetValue(parMem, out var list))
                        {
                            list = new List<TMember>();
                            childCalcs[parMem] = list;
                        }
                        list.Add(memcalc);

                    }
                    else
                    {
                        rootCalcs.Add(memcalc);
                    }
                }
                catch (MetadataException)
                {
                    // Don't fail on an exception here, just continue and offer the original hierarchy (as opposed to no hierarchy)
                }
            }

            // Uses the calculation-aware navigator only when at least one calculation resolved; if
            // all failed with MetadataException the result matches the plain navigator.
            if (rootCalcs.Count > 0 || childCalcs.Count > 0)
            {
                return new HierarchyMembersNavigatorWithCalculations<TMember, TKey>(hiermems, rootCalcs, childCalcs);
            }

            return new HierarchyMembersNavigator<TMember, TKey>(hiermems);
        }

        /// <summary>
        /// Back-end hooks: GetKeyFromUniqueName gets a hierarchy unique name plus a full member
        /// unique name, and TryGetKeyFromString also gets the parsed parts and whether the parser
        /// saw key syntax.
        /// </summary>
        protected internal abstract TKey GetKeyFromUniqueName(string hierUn, string un);
        protected internal abstract bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out TKey key);
        protected internal abstract string GetUniqueNameFromMember(string hierarchy, TMember member);
        protected internal abstract bool IsServerNamedSet(string hierarchy, string caption, out string setName);
        protected internal abstract IEnumerable<MemberSelection> GetMemberSelections(NamedSet set);

        /// <summary>
        /// Brackets one name part and doubles any closing bracket inside it, so "a]b" becomes
        /// "[a]]b]".
        /// </summary>
        protected internal static string FixUniqueNamePart(string part)
        {
            return "[" + part.Replace("]", "]]") + "]";
        }
        protected internal static string FixUniqueNameParts(params string[] parts)
        {
            return FixUniqueNameParts(parts.AsEnumerable());
        }
        /// <summary>
        /// Brackets each part and joins them with dots, so the parts "Date" and "Year" become
        /// "[Date].[Year]".
        /// </summary>
        protected internal static string FixUniqueNameParts(IEnumerable<string> parts)
        {
            return parts.Select(p => FixUniqueNamePart(p)).Join(".");
        }

        /// <summary>
        /// Keeps only the first two parsed parts as the hierarchy; if the parts are Date, Year and
        /// a member, the result is "[Date].[Year]". Names the parser rejects throw
        /// MetadataException.
        /// </summary>
        protected internal string GetHierarchyFromUniqueName(string un)
        {
            // Ignore full name combining hier and member in case of attributes
            if (!MdxParser.TryParseUniqueNameParts(un, out var parts, true))
            {
                throw new MetadataException("Invalid member name");
            }

            return FixUniqueNameParts(parts.Take(2));
        }

        /// <summary>
        /// A known hierarchy name comes back in the spelling stored from metadata, since the table
        /// maps names to themselves under a case-insensitive comparer; otherwise the name is taken
        /// as a dimension and its DEFAULT_HIERARCHY is returned.
        /// </summary>
        internal string GetHierarchyFromUserUniqueName(string hierarchy, bool throwIfNotFound)
        {
            if (!HierarchyUniqueNames.TryGetValue(hierarchy, out string hierUn))
            {
                // Got a dimension unique name where we expected a hierarchy
                var dimMap = Accessor.GetDimensions(Connection).FirstOrDefault(d => UniqueNameComparer.Equals(d["DIMENSION_UNIQUE_NAME"], hierarchy));
                if (dimMap == null)
                {
                    // With throwIfNotFound false, an unknown name returns null instead of
                    // throwing.
                    if (throwIfNotFound)
                        throw new MetadataException("Could not find dimension " + hierarchy);
                    return null;
                }
                hierUn = dimMap["DEFAULT_HIERARCHY"];
            }

            return hierUn;
        }

        /// <summary>
        /// Resolves a level by exact unique name first; a two-part name is then read as dimension
        /// plus level name in that dimension's default hierarchy, and any other shape counts as not
        /// found.
        /// </summary>
        internal string GetLevelFromUserUniqueName(string level, bool throwIfNotFound)
        {
            if (!LevelUniqueNames.TryGetValue(level, out var lvlUn))
            {
                if (!MdxParser.TryParseUniqueNameParts(level, out var parts, true))
                {
                    throw new MetadataException("Invalid level name " + level);
                }

                // For "[Date].[Year]" not found as a level unique name, the dimension [Date] gives
                // its default hierarchy and the level whose LEVEL_NAME matches "Year"
                // case-insensitively gives LEVEL_UNIQUE_NAME.
                if (parts.Length == 2)
                {
                    // Got a dimension unique name where we expected a level
                    var dim = FixUniqueNameParts(parts.Take(1));// add missing [] around parts if not included
                    var dimMap = Accessor.GetDimensions(Connection).FirstOrDefault(d => UniqueNameComparer.Equals(d["DIMENSION_UNIQUE_NAME"], dim));
                    if (dimMap == null)
                    {
                        if (throwIfNotFound)
                            throw new MetadataException("Could not find dimension " + dim);
                        return null;
                    }
                    var hier = dimMap["DEFAULT_HIERARCHY"];

                    var lvlName = parts[1];
                    var lvlMap = Accessor.GetHierLevels(Connection, hier).FirstOrDefault(lvl => NameComparer.Equals(lvl["LEVEL_NAME"], lvlName));
                    if (lvlMap == null)
                    {
                        if (throwIfNotFound)
                            throw new MetadataException("Could not find level " + level);
                        return null;
                    }
                    return lvlMap["LEVEL_UNIQUE_NAME"];
                }

                // Got a hierarchy where we expected a level
                if (throwIfNotFound)
                    throw new MetadataException("Could not find level " + level);
                return null;
            }
            return lvlUn;
        }

        /// <summary>
        /// Resolves a user-written member name to (hierarchy, member): it works out the hierarchy
        /// from the name's shape, then tries in turn a key lookup, the caption (last part), the
        /// whole string, calculations by the given name, by a name rebuilt for the hierarchy
        /// (two-part names only) and by a name rebuilt under DummyDimUn. The first hit wins; if
        /// none hits, MetadataException.
        /// </summary>
        protected internal (string, TMember) GetMemberInfoFromUserUniqueName(string un)
        {
            // try to work out if we got passed a [user unique name], in which case we need to map to the real unique name. Missing brackets also allowed
            // sometimes we get given: dimension.[] user unique name. Get hierarchy in separate call
            if (!MdxParser.TryParseUniqueNameParts(un, out var parts, true, out var isKey))
            {
                throw new MetadataException("Invalid member name " + un);
            }

            string hierUn;
            // With three or more parts the first two must name a known hierarchy; dimension-only
            // forms are not tried here.
            if (parts.Length > 2)
            {
                // For attributes, handle passing in dim.attr - work out which
                // hierarchy is needed, by detecting whether it is a full
                // hierarchy or if it is a dimension
                var hierTest = FixUniqueNameParts(parts.Take(2));
                if (!HierarchyUniqueNames.TryGetValue(hierTest, out hierUn))
                {
                    throw new MetadataException("Could not find hierarchy " + hierTest);
                }
            }
            else if (parts.Length == 2)
            {
                // Measures or Dimension in the dax export
                var dim = FixUniqueNameParts(parts.Take(1));//add missing [] around parts if not included
                // Two parts are read as dimension plus member name, and the member is searched in
                // the dimension's default hierarchy.
                var dimMap = Accessor.GetDimensions(Connection).FirstOrDefault(d => UniqueNameComparer.Equals(d["DIMENSION_UNIQUE_NAME"], dim));
                if (dimMap == null)
                {
                    throw new MetadataException("Could not find dimension " + dim);
                }
                hierUn = dimMap["DEFAULT_HIERARCHY"];
            }
            else
            {
                throw new MetadataException("Could not find member " + un);
            }

            // Loads, or reads from cache, the hierarchy members before any lookup, so a valid
            // hierarchy with a missing member still costs one member retrieval.
            var hiermems = GetHierarchyMembers(hierUn);

            // Now try to work out what the member is from either key or caption
            bool inKeyForm = TryGetKeyFromString(hierUn, un, parts, isKey, out var key);
            if (inKeyForm && hiermems.memberLookupByKey.TryGetValue(key, out var mem))
                return (hierUn, mem);

            // The caption lookup uses only the last part, so "[Region].[Europe]" is first tried as
            // "Europe", then as the full string.
            var memname = parts[parts.Length - 1];
            if (hiermems.TryGetValue(memname, out mem)
                || hiermems.TryGetValue(un, out mem))
                return (hierUn, mem);

            // Calculations are tried only after ordinary members, so a real member with the same
            // caption is found first.
            if (TryGetCalculation(un, out mem))
                return (hierUn, mem);

            if (parts.Length == 2 && TryGetCalculation(Accessor.FixMemberName(memname, hierUn), out mem))
                return (hierUn, mem);

            // Last try: the name as an MDX colon definition, which RegisterMdxColonDefinitions
            // registers under DummyDimUn.
            string un2 = Accessor.FixMemberName(memname, DummyDimUn);
            if (TryGetCalculation(un2, out mem))
                return (hierUn, mem);

            throw new MetadataException("Could not find member " + un);
        }

        /// <summary>
        /// Strict lookup for formal unique names: the hierarchy comes from the first two parts, the
        /// key from the back end, and the member from the hierarchy's key table or else from
        /// calculations.
        /// </summary>
        protected internal (string, TMember) GetMemberInfoFromUniqueName(string un)
        {
            var hierUn = GetHierarchyFromUniqueName(un);
            var key = GetKeyFromUniqueName(hierUn, un);
            if (!GetHierarchyMembers(hierUn).memberLookupByKey.TryGetValue(key, out var tups) && !TryGetCalculation(un, out tups))
            {
                throw new MetadataException("Could not find member " + un);
            }
            return (hierUn, tups);
        }

        /// <summary>
        /// Cache of member property rows by hierarchy and caption; a miss is also stored (as null),
        /// so each pair asks the accessor only once.
        /// </summary>
        Dictionary<(string hier, string caption), Dictionary<string, string>> _memPropByCaption = new Dictionary<(string hier, string caption), Dictionary<string, string>>();

        protected internal Dictionary<string, string> GetMemberPropertyFromUserCaption(string hier, string caption)
        {
            if (!_memPropByCaption.TryGetValue((hier, caption), out var prop))
            {
                // Matches PROPERTY_CAPTION with the culture-aware case-insensitive caption
                // comparer and keeps the first matching row.
                prop = Accessor.GetMemberPropertiesByHierarchy(Connection, hier, false, false).FirstOrDefault(x => CaptionComparer.Equals(x["PROPERTY_CAPTION"], caption));
                _memPropByCaption[(hier, caption)] = prop;
            }
            return prop;
        }

        /// <summary>
        /// Starts true and is set by GetCalculatedMembers; ExecuteQueryReader runs MDX calculations
        /// only when it is still true.
        /// </summary>
        internal bool QueryHasMdxCalculations { get; private set; } = true;
        /// <summary>
        /// Members per dimension that must appear in the result cellset even if no axis selects
        /// them; filled from slice members during ConvertAxes.
        /// </summary>
        internal Dictionary<string, IEnumerable<TMember>> MembersForResultsCellset { get; private set; } = new Dictionary<string, IEnumerable<TMember>>();

        /// <summary>
        /// Looks for a calculation by unique name in three places in order: session members
        /// (registered on first use), client calculations whose MdxCalculation unique name matches,
        /// and native server calculated members. Aggregate calculations are never matched by name
        /// here; the later two searches scan every entry.
        /// </summary>
        internal bool TryGetCalculation(string un, out TMember mem)
        {
            if (SessionCalculations.TryGetValue(un, out var sessCalc) && sessCalc is SessionMember sessMem)
            {
                mem = EnsureSessionCalculationIsRegistered(sessMem);
                return true;
            }

            foreach (var kvp in this.Calculations)
            {
                if (kvp.Value is MdxCalculation calc && UniqueNameComparer.Equals(calc.UniqueName, un))
                {
                    mem = kvp.Key;
                    return true;
                }
            }

            foreach (var kvp in NativeCalculations)
            {
                if (kvp.Value is ServerCalculatedMember calc && UniqueNameComparer.Equals(calc.UniqueName, un))
                {
                    mem = NativeCalculationMembers[kvp.Key];
                    return true;
                }
            }
            mem = default;
            return false;
        }

        /// <summary>
        /// True when any client calculation is registered, MDX or aggregate; native calculations
        /// live in other dictionaries and do not count.
        /// </summary>
        internal bool HasCalculations => Calculations.Count > 0;
        internal bool HasMdxCalculations => Calculations.Values.OfType<MdxCalculation>().Any();

        internal Dictionary<TMember, Calculation> Calculations => _calcStore.Calculations;
        internal Dictionary<TKey, TMember> CalculationLookup => _calcStore.CalculationLookup;

        /// <summary>
        /// Covers client and native calculations; a session member counts only after
        /// EnsureSessionCalculationIsRegistered has registered it.
        /// </summary>
        public bool IsCalculation(TMember mem)
        {
            return IsCalculation(mem.Key, out var _);
        }
        public bool IsCalculation(TKey key, out TMember mem)
        {
            return CalculationLookup.TryGetValue(key, out mem) || NativeCalculationMembers.TryGetValue(key, out mem);
        }

        /// <summary>
        /// Wraps the members in an aggregate calculation captioned like the member and registers
        /// it.
        /// </summary>
        internal void RegisterCalculatedMember(TMember mem, IEnumerable<TMember> aggMems, AggregateTypes aggregate, string uniqueName = null, int? solveOrder = null)
        {
            RegisterCalculatedMember(mem, new AggregateCalculation<TMember, TKey>(uniqueName, mem.Caption, aggMems, aggregate), solveOrder);
        }
        internal void RegisterCalculatedMember(TMember mem, string mdx, string uniqueName = null, int? solveOrder = null)
        {
            RegisterCalculatedMember(mem, new MdxCalculation(uniqueName, mem.Caption, mdx), solveOrder);
        }
        /// <summary>
        /// With no solve order given, the calculation gets the count before it is added, so with
        /// three registered the next one gets 3. Dictionary.Add throws if the member or its key is
        /// already registered.
        /// </summary>
        private void RegisterCalculatedMember(TMember mem, Calculation calc, int? solveOrder = null)
        {
            calc.SolveOrder = solveOrder ?? Calculations.Count;
            Calculations.Add(mem, calc);
            CalculationLookup.Add(mem.Key, mem);
        }

        /// <summary>
        /// Creates the calculated member for a session member once, keyed by its cubeless unique
        /// name, and registers its expression with the session member's own solve order.
        /// </summary>
        internal TMember EnsureSessionCalculationIsRegistered(SessionMember sessMem)
        {
            var calcUn = sessMem.GetCubelessCalculatedUniqueName();
            if (!_registeredSessionCalculations.TryGetValue(calcUn, out var mem))
            {
                TMember par = default;
                // The parent is looked up by key in the session member's hierarchy; if it is not
                // there, par stays default and the calculation becomes a root member.
                if (!string.IsNullOrEmpty(sessMem.ParentUniqueName))
                {
                    var par_key = GetKeyFromUniqueName(sessMem.HierarchyUniqueName, sessMem.ParentUniqueName);
                    var hiermem = GetHierarchyMembers(sessMem.HierarchyUniqueName);
                    hiermem.memberLookupByKey.TryGetValue(par_key, out par);
                }

                mem = CreateCalculatedMember(sessMem.Caption, par);
                RegisterCalculatedMember(mem, sessMem.Expression, sessMem.GetCubelessCalculatedUniqueName(), sessMem.SolveOrder);
                _registeredSessionCalculations.Add(calcUn, mem);
            }
            return mem;
        }

        // temporary measure to work out if we need to temporarily remap the dim and filters when parsing MDX i.e. passed in un doesn't match native one
        public Dictionary<string, TKey> NativeCalculationUniqueNames { get; private set; }
        /// <summary>
        /// Native calculations are indexed by member key; these are evaluated by the source and are
        /// kept apart from the client calculation dictionaries.
        /// </summary>
        internal Dictionary<TKey, CalculatedMember> NativeCalculations => _calcStore.NativeCalculations;
        internal Dictionary<TKey, TMember> NativeCalculationMembers => _calcStore.NativeCalculationMembers;

        internal List<CalculatedMember> NativeFilters => _calcStore.NativeFilters;

        /// <summary>
        /// Uses the indexer, so registering the same key twice replaces the entry, unlike
        /// RegisterCalculatedMember which throws.
        /// </summary>
        internal void RegisterNativeCalculatedMember(TMember mem, CalculatedMember calcMem)
        {
            NativeCalculations[mem.Key] = calcMem;
            NativeCalculationMembers[mem.Key] = mem;
        }

        internal void RegisterNativeFilter(CalculatedMember filter)
        {
            NativeFilters.Add(filter);
        }

        /// <summary>
        /// Runs the whole pipeline: convert, retrieve (or build an empty cellset), optionally
        /// unpivot and pivot back, reduce the extra calculation axis, apply member and data hooks,
        /// run MDX calculations, apply null conversion, and finally output. Moved dimensions are
        /// restored even on failure, and ConversionPhase tracks progress.
        /// </summary>
        public void ExecuteQueryReader(QueryReaderHandler handler)
        {
            try
            {
                ConversionPhase = ConversionPhases.GenerateQuery;

                TupleQuery<TKey> convertedRep;
                using (Logger.DebugTimer("Converting Query"))
                    convertedRep = ConvertAxes();

                CheckCancelled();

                // Both decisions are taken on the converted query before any retrieval, and
                // MustExecuteQuery depends on state set during ConvertAxes.
                bool executeQuery = MustExecuteQuery();
                bool mustPivot = MustPivotAfterRows(convertedRep);

                ConversionPhase = ConversionPhases.ReadResults;

                if (!executeQuery)
                {
                    // When every requested measure is a client calculation the source is not
                    // queried; the empty cellset still carries axis information for the
                    // calculation steps.
                    _cellset = CreateEmptyCellset();
                }
                else if (mustPivot)
                {
                    // Moves the dimensions of axes beyond rows onto rows so a two-axis back end
                    // can answer, and records how many came from each axis so the pivoter can
                    // rebuild them.
                    UnPivotQuery(convertedRep, out var pivotedDimensions, out var pivotMoves);
                    try
                    {
                        Cellset<TMember, TKey> unpivotedCellset = CreateCellsetForRetrieve();
                        using (Logger.DebugTimer("Executing Query"))
                            Accessor.ExecuteQueryReader(convertedRep, unpivotedCellset);

                        // On the client non-empty path, this swaps in a copy with empty tuples
                        // removed before pivoting.
                        unpivotedCellset = FixupRetrievedCellset(unpivotedCellset);

                        CheckCancelled();

                        var pivoter = new CellsetPivoter<TMember, TKey>(this);
                        using (Logger.DebugTimer("Pivoting Query"))
                            _cellset = pivoter.Pivot(unpivotedCellset, pivotedDimensions);
                    }
                    finally
                    {
                        // Puts the converted query back in its pivoted shape even if retrieval or
                        // pivoting throws.
                        RePivotQuery(convertedRep, pivotMoves);
                    }
                }
                else
                {
                    _cellset = CreateCellsetForRetrieve();
                    using (Logger.DebugTimer("Executing Query"))
                        Accessor.ExecuteQueryReader(convertedRep, _cellset);

                    _cellset = FixupRetrievedCellset(_cellset);
                }

                ConversionPhase = ConversionPhases.ExecuteCalculations;

                CheckCancelled();

                // When filter dimensions were moved onto an extra axis, the full cellset is kept
                // for calculations and _cellset is cut down to the slice matching
                // AggregatedFilters.
                if (HasExtraAxisForCalculations)
                {
                    using (Logger.DebugTimer("Executing SliceReducer"))
                    {
                        _cellsetWithCalculationAxis = _cellset;
                        string[] filterDims = GetFilterDimensionality();
                        var reducer = new Cellset<TMember, TKey>.SliceReducer();
                        _cellset = reducer.GetCellsetForFilterSlice(_cellsetWithCalculationAxis, filterDims, AggregatedFilters);
                    }
                }

                CheckCancelled();

                // Restores the Report's moved dimensions before member hooks run; the call in
                // finally then finds null and does nothing.
                ResetMovedDimensions();

                using (Logger.DebugTimer("Calculate Members With Data"))
                    AfterMembersRetrieved(_cellset);

                CheckCancelled();

                // Needs both a registered MDX calculation and the reader's verdict that the query
                // uses one.
                if (HasMdxCalculations && QueryHasMdxCalculations)
                {
                    using (Logger.DebugTimer("Executing Calculations"))
                        _cellset = ExecuteCalculations(_cellset, _cellsetWithCalculationAxis);
                }

                CheckCancelled();

                // Runs after calculations so that calculated values are also subject to the
                // report's convert-to-null rule.
                UpdateCellsetNulls(_cellset);

                using (Logger.DebugTimer("Calculate Query With Data"))
                    AfterDataRetrieved(_cellset);

                CheckCancelled();
            }
            finally
            {
                ResetMovedDimensions();
            }

            // Runs after the finally block, so the calculations-created notice and the output both
            // see the Report with all moved dimensions restored.
            CalculationsCreated();

            ConversionPhase = ConversionPhases.OutputResults;

            using (Logger.DebugTimer("Reading Query"))
                OutputAll(_cellset, handler);

            ConversionPhase = ConversionPhases.Completed;
        }

        /// <summary>
        /// True when the back end cannot apply non-empty itself and any used axis asks for it; the
        /// filtering then happens on the client during retrieval.
        /// </summary>
        private bool PerformNonEmptyOnClient
        {
            get
            {
                if (!SupportsNonEmptyAxes)
                    return ReportConvertor.Axes.Any(ax => ax.IsUsed && ax.Axis.NonEmpty);
                return false;
            }
        }

        /// <summary>
        /// Picks the cellset type from PerformNonEmptyOnClient; FixupRetrievedCellset casts on that
        /// same test, so the two must stay in step.
        /// </summary>
        private Cellset<TMember, TKey> CreateCellsetForRetrieve()
        {
            if (PerformNonEmptyOnClient)
                return new CellsetWithNonEmptyChecks<TMember, TKey>(this);

            return new Cellset<TMember, TKey>(this, null);
        }

        /// <summary>
        /// Returns the cellset itself unless client non-empty handling found empty tuples, in which
        /// case its contents are read into a fresh Cellset.
        /// </summary>
        private Cellset<TMember, TKey> FixupRetrievedCellset(Cellset<TMember, TKey> cellset)
        {
            Cellset<TMember, TKey> result = cellset;
            if (PerformNonEmptyOnClient)
            {
                var nonEmptyCellset = (CellsetWithNonEmptyChecks<TMember, TKey>)result;
                if (nonEmptyCellset.HasNonEmptyTuples)
                {
                    var newCellset = new Cellset<TMember, TKey>(this, null);
                    using (Logger.DebugTimer("CellsetNonEmptier.NonEmpty"))
                    {
                        nonEmptyCellset.ReadAll(newCellset);
                    }
                    result = newCellset;
                }
            }
            return result;
        }

        /// <summary>
        /// Drives a new cellset through the same event order as a real retrieval, announcing every
        /// axis dimension and its member properties but giving no tuples or cells.
        /// </summary>
        private Cellset<TMember, TKey> CreateEmptyCellset()
        {
            var cellset = new Cellset<TMember, TKey>(this, null);
            cellset.OnBegin();
            cellset.OnBeforeAxesInfo();
            foreach (var convAxis in ReportConvertor.Axes)
            {
                int axisPos = Axis.GetAxisPosition(convAxis.Axis.ID);
                int dimIdx = 0;
                foreach (var dim in convAxis.Dimensionality)
                {
                    // Member properties come from the dimension when the axis uses per-dimension
                    // selections, otherwise from the axis; dimIdx walks the axis dimensions in
                    // step with Dimensionality.
                    MemberPropertyCollection props = convAxis.Axis.UsingDimensionSelections ? convAxis.Axis.Dimensions[dimIdx].MemberProperties : convAxis.Axis.MemberProperties;
                    // Passes null, not an empty list, when there are no properties.
                    List<string> propNames = props.Count == 0 ? null : props.Select(prop => Accessor.FixAttributeName(prop.Name, dim)).ToList();
                    cellset.OnAxesInfo(axisPos, dim, propNames);
                    dimIdx++;
                }
            }
            cellset.OnAfterAxesInfo();
            cellset.OnBeforeAxes();
            cellset.OnAfterAxes();
            cellset.OnBeforeCells();
            cellset.OnAfterCells();
            cellset.OnEnd();
            return cellset;
        }

        /// <summary>
        /// Moves each recorded dimension of the Report back to its original axis and clears the
        /// record, so a second call does nothing.
        /// </summary>
        private void ResetMovedDimensions()
        {
            if (_movedDimensions != null)
            {
                foreach (var (dimUn, axis) in _movedDimensions)
                {
                    Report.FindDimension(dimUn).Move(axis);
                }
                _movedDimensions = null;
            }
        }

        /// <summary>
        /// A pivot is needed only when the back end has no more than two axes and some query axis
        /// after Rows has dimensions. The convertor passes the converted TupleQuery here.
        /// </summary>
        protected bool MustPivotAfterRows(Report rep)
        {
            bool axisHasSelections(Axis axis)
            {
                return axis.Dimensions.Count > 0;
            }

            if (SupportsMoreThanTwoAxes)
                return false;

            // Walks the query axes from the last back to Rows and stops there, so only axes after
            // Rows are checked.
            foreach (var axisId in Enumerable.Reverse(Axis.QueryAxes))
            {
                if (axisId == Axes.Rows)
                    break;

                if (axisHasSelections(rep.Axes[axisId]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves every dimension from the axes after Rows onto Rows and records, per axis, how many
        /// were moved and, per dimension, the move made, so RePivotQuery can undo it.
        /// </summary>
        protected void UnPivotQuery(Report rep, out List<int> pivotedDimensions, out List<(string, Axes, Axes, bool)> pivotMoves)
        {
            var tupleQuery = rep as TupleQuery<TKey>;
            Axes rowsAxis = Axes.Unused;
            pivotedDimensions = new List<int>();
            pivotMoves = new List<(string, Axes, Axes, bool)>();

            foreach (var axisId in Axis.QueryAxes)
            {
                if (axisId == Axes.Rows)
                {
                    rowsAxis = axisId;
                }
                else if (rowsAxis != Axes.Unused)
                {
                    Axis axis = rep.Axes[axisId];
                    // Adds one count per axis after Rows, zero included, so the list position
                    // matches the axis order.
                    pivotedDimensions.Add(axis.Dimensions.Count);
                    // Relies on Move taking the dimension off this axis, so the count drops each
                    // time round.
                    while (axis.Dimensions.Count > 0)
                    {
                        // A rows axis without per-dimension selections cannot take extra
                        // dimensions, so the query is refused.
                        if (!rep.Axes[rowsAxis].UsingDimensionSelections)
                            throw new NotImplementedException(string.Format("Can't use pivoted query on {0}.", rep.Connection.Type));

                        Dimension dim = axis.Dimensions[0];
                        // When the original query's rows axis also uses dimension selections, the
                        // same move is made there and flagged so it can be undone.
                        bool changeOriginal = tupleQuery != null && tupleQuery.OriginalQuery.Axes[rowsAxis].UsingDimensionSelections;
                        pivotMoves.Add((dim.UniqueName, axisId, rowsAxis, changeOriginal));
                        dim.Move(rowsAxis);
                        if (changeOriginal)
                            tupleQuery.OriginalQuery.Axes[axisId].Dimensions[0].Move(rowsAxis);
                    }
                }
            }

            // Trailing zero counts are dropped: counts [2, 0] become [2], and counts [0, 0] become
            // an empty list.
            while (pivotedDimensions.Count > 0 && pivotedDimensions[pivotedDimensions.Count - 1] == 0)
            {
                pivotedDimensions.RemoveAt(pivotedDimensions.Count - 1);
            }
        }

        /// <summary>
        /// Undoes the recorded moves in recorded order, on the query and, for flagged moves, on its
        /// original query too.
        /// </summary>
        protected void RePivotQuery(Report rep, IEnumerable<(string, Axes, Axes, bool)> pivotMoves)
        {
            var tupleQuery = rep as TupleQuery<TKey>;
            foreach (var (dimUn, fromAxis, toAxis, changeOriginal) in pivotMoves)
            {
                rep.Axes[toAxis].Dimensions[dimUn].Move(fromAxis);
                if (tupleQuery != null && changeOriginal)
                    tupleQuery.OriginalQuery.Axes[toAxis].Dimensions[dimUn].Move(fromAxis);
            }
        }

        /// <summary>
        /// Holds the client calculations, their key lookup, the native calculations with their
        /// members, and the native filters in one object, so the whole set can be cloned and
        /// swapped at once.
        /// </summary>
        private class QueryCalcs
        {
            internal Dictionary<TMember, Calculation> Calculations { get; private set; }
            internal Dictionary<TKey, TMember> CalculationLookup { get; private set; }
            internal Dictionary<TKey, CalculatedMember> NativeCalculations { get; private set; }
            internal Dictionary<TKey, TMember> NativeCalculationMembers { get; private set; }
            internal List<CalculatedMember> NativeFilters { get; private set; }

            /// <summary>
            /// Only Clone uses this constructor, and its initializer sets all five properties.
            /// </summary>
            private QueryCalcs() { } // must always call constructor to initialise dictionaries

            internal QueryCalcs(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TMember> memberComparer)
            {
                Calculations = new Dictionary<TMember, Calculation>(memberComparer);
                CalculationLookup = new Dictionary<TKey, TMember>(keyComparer);
                NativeCalculations = new Dictionary<TKey, CalculatedMember>(keyComparer);
                NativeCalculationMembers = new Dictionary<TKey, TMember>(keyComparer);
                NativeFilters = new List<CalculatedMember>();
            }

            /// <summary>
            /// Copies each dictionary and list with its own comparer; the containers are new, but
            /// the calculations and members in them are the same objects.
            /// </summary>
            internal QueryCalcs Clone()
            {
                var clone = new QueryCalcs
                {
                    Calculations = new Dictionary<TMember, Calculation>(Calculations, Calculations.Comparer),
                    CalculationLookup = new Dictionary<TKey, TMember>(CalculationLookup, CalculationLookup.Comparer),
                    NativeCalculations = new Dictionary<TKey, CalculatedMember>(NativeCalculations, NativeCalculations.Comparer),
                    NativeCalculationMembers = new Dictionary<TKey, TMember>(NativeCalculationMembers, NativeCalculationMembers.Comparer),
                    NativeFilters = new List<CalculatedMember>(NativeFilters)
                };
                return clone;
            }
        }

        /// <summary>
        /// Caches of hierarchy members and navigators for the convertor's lifetime; neither is
        /// cleared.
        /// </summary>
        Dictionary<string, HierarchyMembers<TMember, TKey>> _hierMems = new Dictionary<string, HierarchyMembers<TMember, TKey>>();
        Dictionary<(string hier, bool calcs), HierarchyMembersNavigator<TMember, TKey>> _hierMemNavs = new Dictionary<(string hier, bool calcs), HierarchyMembersNavigator<TMember, TKey>>();

        /// <summary>
        /// Set by ConvertAxes each time a conversion starts, so it holds the latest conversion.
        /// </summary>
        public TupleQuery<TKey> TupleQuery { get; private set; }
        public Connection Connection { get { return Report.Connection; } }

        internal ITalmeVioLogger Logger { get; private set; }

        protected internal IDataAccessor Accessor { get; private set; }
        public Report Report { get; private set; }

        /// <summary>
        /// Phases run in declared order; ExecuteQueryReader goes through all of them, while Convert
        /// jumps from GenerateQuery to Completed.
        /// </summary>
        protected enum ConversionPhases { NotStarted, GenerateQuery, ReadResults, ExecuteCalculations, OutputResults, Completed }
        protected ConversionPhases ConversionPhase { get; private set; } = ConversionPhases.NotStarted;

        protected internal bool IsView { get { return Report.View != null; } }

        /// <summary>
        /// Only sets the flag; work stops at the next CheckCancelled with QueryCancelledException.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
        }

        internal void CheckCancelled()
        {
            if (_cancelled)
            {
                throw new QueryCancelledException("Query conversion cancelled");
            }
        }

        /// <summary>
        /// Set by ConvertAxes, or created with no axes by Parse or GetDimensionality when none
        /// exists yet.
        /// </summary>
        internal ReportConvertor<TMember, TKey> ReportConvertor { get; private set; }
        internal SessionCalculationSettings CalculationSettings { get; private set; }

        /// <summary>
        /// Session members and session sets by cubeless unique name; empty when the report excludes
        /// session calculations.
        /// </summary>
        internal Dictionary<string, ISessionCalculation> SessionCalculations { get; private set; }

        /// <summary>
        /// Checks only session calculations that have been turned into members, not every
        /// calculation.
        /// </summary>
        internal bool IsRegistered(string uniqueName)
        {
            return _registeredSessionCalculations.ContainsKey(uniqueName);
        }

        /// <summary>
        /// Define an object comparer for data values (numbers, dates and strings)
        /// </summary>
        /// <returns></returns>
        internal IComparer<object> CreateObjectComparer()
        {
            return new ObjectComparer(CaptionComparer);
        }

        /// <summary>
        /// Orders cell values: doubles with doubles, strings with strings, ints with ints, dates
        /// with dates, and values of different types by type name.
        /// </summary>
        private class ObjectComparer : System.Collections.Generic.IComparer<object>
        {
            private readonly StringComparer stringComparer;

            public ObjectComparer(StringComparer stringComparer)
            {
                this.stringComparer = stringComparer;
            }

            /// <summary>
            /// A null counts as a value of each nullable type, so null vs 2.5 is compared as
            /// double? and null sorts first. 3 (int) vs 2.5 (double) fits no branch, so
            /// "System.Double" and "System.Int32" are compared and the double sorts first whatever
            /// the values.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (IsNullable(x, out double? doubX) && IsNullable(y, out double? doubY))
                    return Comparer<double?>.Default.Compare(doubX, doubY);
                else if (x is string strX && y is string strY)
                    return stringComparer.Compare(strX, strY);
                else if (IsNullable(x, out int? intX) && IsNullable(y, out int? intY))
                    return Comparer<int?>.Default.Compare(intX, intY);
                else if (IsNullable(x, out DateTime? dtX) && IsNullable(y, out DateTime? dtY))
                    return Comparer<DateTime?>.Default.Compare(dtX, dtY);

                // When one side is null or both types are the same, the default object comparer is
                // used, which needs IComparable for equal non-null types.
                var typeX = x?.GetType()?.FullName;
                var typeY = y?.GetType()?.FullName;
                if (typeX == typeY || typeX == null || typeY == null)
                    return Comparer<object>.Default.Compare(x, y);
                else
                    return StringComparer.Ordinal.Compare(typeX, typeY);
            }

            /// <summary>
            /// Returns true for a T value and for null (with value null); anything else returns
            /// false.
            /// </summary>
            static bool IsNullable<T>(object val, out T? value) where T : struct
            {
                // as? doesn't work for int? - it has to be (int?)
                if (val is T x)
                {
                    value = x;
                    return true;
                }
                value = null;
                return val == null;
            }
        }

        /// <summary>
        /// Built once in InitComparers; the array and list comparers use these element comparers,
        /// so arrays of members compare element by element.
        /// </summary>
        internal IEqualityComparer<TKey> KeyEqualityComparer { get; private set; }
        internal IEqualityComparer<TMember> MemberEqualityComparer { get; private set; }
        internal IEqualityComparer<MemberInfo<TMember>> MemberInfoEqualityComparer { get; private set; }

        internal ArrayEqualityComparer<TKey[], TKey> KeyArrayEqualityComparer { get; private set; }
        internal ArrayEqualityComparer<TMember[], TMember> MemberArrayEqualityComparer { get; private set; }
        internal ArrayEqualityComparer<MemberInfo<TMember>[], MemberInfo<TMember>> MemberInfoArrayEqualityComparer { get; private set; }
        internal ArrayEqualityComparer<IList<MemberInfo<TMember>>, MemberInfo<TMember>> MemberInfoListEqualityComparer { get; private set; }

        /// <summary>
        /// For string keys the ordinal comparer compares UTF-16 code units, so key order is
        /// case-sensitive and does not depend on culture; other key types use their default
        /// comparer.
        /// </summary>
        internal IComparer<TKey> KeyComparer
        {
            get
            {
                if (typeof(TKey) == typeof(string))
                    return (IComparer<TKey>)StringComparer.Ordinal; // Ordinal works to compare numeric things. Otherwise "<" comparisons go rather silly.
                else
                    return Comparer<TKey>.Default;
            }
        }

        /// <summary>
        /// Captions, properties, etc
        /// </summary>
        internal StringComparer CaptionComparer => StringComparer.CurrentCultureIgnoreCase;

        /// <summary>
        /// Names of levels, hierarchies, etc
        /// </summary>
        internal StringComparer NameComparer => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Dimension, hierarchy and member unique names
        /// </summary>
        internal StringComparer UniqueNameComparer => StringComparer.OrdinalIgnoreCase;

        private void InitComparers()
        {
            KeyEqualityComparer = new KeyEqualityComparer<TKey>();
            MemberEqualityComparer = new MemberKeyEqualityComparer<TMember, TKey>();
            MemberInfoEqualityComparer = new MemberInfoKeyEqualityComparer<TMember, TKey>();

            KeyArrayEqualityComparer = new ArrayEqualityComparer<TKey[], TKey>(KeyEqualityComparer);
            MemberArrayEqualityComparer = new ArrayEqualityComparer<TMember[], TMember>(MemberEqualityComparer);
            MemberInfoArrayEqualityComparer = new ArrayEqualityComparer<MemberInfo<TMember>[], MemberInfo<TMember>>(MemberInfoEqualityComparer);
            MemberInfoListEqualityComparer = new ArrayEqualityComparer<IList<MemberInfo<TMember>>, MemberInfo<TMember>>(MemberInfoEqualityComparer);
        }

        /// <summary>
        /// A member counts as null when it equals default under MemberEqualityComparer; slice and
        /// filter arrays use default to mean "no member here".
        /// </summary>
        internal bool IsNull(TMember member)
        {
            return MemberEqualityComparer.Equals(member, default);
        }

        /// <summary>
        /// Indicates whether a number in a result cell is considered empty
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public bool IsEmpty(double? d)
        {
            // null is always empty; 0 is empty only when TreatZeroAsEmpty is true, and any other
            // number is never empty.
            return d == null ? true : TreatZeroAsEmpty ? d == 0d : false;
        }

        /// <summary>
        /// Indicates whether a string in a result cell is considered empty
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public bool IsEmpty(string s)
        {
            return s == null;
        }

        internal bool IsEmpty(CellInfo cell)
        {
            // A cell is empty when it is missing, or when its number is empty, it has no text or
            // bool, and its error number is 0.
            return cell == null || (IsEmpty(cell.Number) && cell.Text == null && cell.Bool == null && cell.ErrorNumber == 0);
        }

        /// <summary>
        /// Whether to treat zero as empty in the result cell
        /// </summary>
        public abstract bool TreatZeroAsEmpty { get; }
        /// <summary>
        /// Whether to support tuple axes
        /// </summary>
        public virtual bool SupportsTupleSetOnAxes
        {
            get { return false; }
        }
        /// <summary>
        /// Whether to support more than two axes
        /// </summary>
        public abstract bool SupportsMoreThanTwoAxes { get; }
        /// <summary>
        /// Whether to support more than one member in the slicer for each filter
        /// </summary>
        public abstract bool SupportsMultipleFilterSelections { get; }
        /// <summary>
        /// Whether the back end supports nonempty setting on each axes
        /// </summary>
        public abstract bool SupportsNonEmptyAxes { get; }
        /// <summary>
        /// Whether duplicate tuples are allowed in the cellset
        /// </summary>
        public virtual bool AllowDuplicateTuplesInCellset
        {
            get { return false; }
        }

        /// <summary>
        /// Whether to supports calculated members created natively in the underlying database, as opposed to the multidimensional engine
        /// </summary>
        public abstract bool SupportsNativeCalculatedMembers { get; }

        /// <summary>
        /// Whether the back end supports drilling down
        /// </summary>
        public abstract bool SupportsDrillDown { get; }

        /// <summary>
        /// Whether hierarchies show all members when there are no selections
        /// </summary>
        public abstract bool HierarchiesShowAllMembersIfNoSelections { get; }

        /// <summary>
        /// Whether the back end allows mdx:Property()
        /// </summary>
        public virtual bool AllowMemberProprtiesByCaption
        {
            get { return false; }
        }

        public virtual bool CanPushDownSetFunction(SetFunction setFunc)
        {
            return false;
        }

        /// <summary>
        /// May return null; GetDefaultFilterMember turns that into an InvalidOperationException.
        /// </summary>
        public virtual string GetDefaultMemberForEmptySelections(Axes axis, string hierarchy)
        {
            return Accessor.GetDefaultMember(Connection, hierarchy, Report.DefaultMemberType?.Value);
        }

        Dictionary<string, Dictionary<TMember[], Dictionary<TMember[], Dictionary<TMember, object>>>> _cachedDimensionAggregates;
        Dictionary<Axes, Dictionary<TMember[], Dictionary<TMember[], object>>> _cachedAxisAggregates;

        /// <summary>
        /// Resolves each slice dimension to one member without data and caches the result per slice
        /// object. Calculations created while resolving go into a throw-away clone of the store;
        /// one that matches a calculation already in the real store is swapped for it, and new ones
        /// are re-registered only when registerCalcsCreated is true.
        /// </summary>
        private TMember[] GetSliceMembers(IList<Dimension> slice, bool registerCalcsCreated)
        {
            // The cache uses the default comparer for the slice list, so it hits only when the
            // same list object is passed again.
            if (!_sliceCache.TryGetValue(slice, out var sliceMembers))
            {
                List<(TMember outer, Calculation calc)> outerCalcs = new List<(TMember, Calculation)>();
                List<(TMember outer, CalculatedMember calc)> outerNativeCalcs = new List<(TMember, CalculatedMember)>();
                var calcStore = _calcStore;
                try
                {
                    // Everything DimensionConvertor registers during this loop goes into the clone
                    // and is discarded in finally.
                    _calcStore = _calcStore.Clone();

                    sliceMembers = new TMember[slice.Count];

                    for (int i = 0; i < slice.Count; i++)
                    {
                        var dim = slice[i];

                        // With default members turned off, a dimension whose selection resolves to
                        // nothing gives a default (null) entry in the slice array.
                        DimensionConvertor<TMember, TKey> dconv = new DimensionConvertor<TMember, TKey>(this, dim) { AddDefaultMemberWhenResolvingWithoutData = false };
                        dconv.ResolveSelectionsWithoutData();

                        var mem = dconv.MembersForResults.FirstOrDefault();

                        // Only calculations need matching; ordinary members are stored as they
                        // are.
                        if (!IsNull(mem) && IsCalculation(mem.Key, out var _))
                        {
                            // calcStore is the saved real store, so a calculation identical to one
                            // already registered is replaced by that member.
                            if (TryGetMatchingCalculation(calcStore, mem, out var masterMem))
                            {
                                mem = masterMem;
                            }
                            else if (Calculations.TryGetValue(mem, out var outerCalc))
                            {
                                outerCalcs.Add((mem, outerCalc));

                            }
                            else if (NativeCalculations.TryGetValue(mem.Key, out var outerNativeCalc))
                            {
                                outerNativeCalcs.Add((mem, outerNativeCalc));
                            }
                        }

                        sliceMembers[i] = mem;
                    }

                    // Added inside try, so an exception while resolving leaves no cache entry and
                    // a later call tries again.
                    _sliceCache.Add(slice, sliceMembers);
                }
                finally
                {
                    _calcStore = calcStore;
                }

                // Re-registering goes through RegisterCalculatedMember without a solve order, so
                // each calculation's SolveOrder is reset to the real store's count at that moment.
                if (registerCalcsCreated)
                {
                    // add these calcs back in to the real list if required
                    foreach (var (outer, calc) in outerCalcs)
                    {
                        RegisterCalculatedMember(outer, calc);
                    }

                    foreach (var (outer, nativecalc) in outerNativeCalcs)
                    {
                        RegisterNativeCalculatedMember(outer, nativecalc);
                    }
                }

            }

            return sliceMembers;
        }

        /// <summary>
        /// Compares the member's calculation in the current (cloned) store with every entry of the
        /// given store by content: native ones by CalculationsMatch, MDX ones by their MDX text.
        /// Aggregate calculations never match.
        /// </summary>
        private bool TryGetMatchingCalculation(QueryCalcs calcStore, TMember mem, out TMember calcMem)
        {
            if (NativeCalculations.TryGetValue(mem.Key, out var nativeCalc))
            {
                foreach (var potentialraw in calcStore.NativeCalculations)
                {
                    if (CalculationsMatch(nativeCalc, potentialraw.Value))
                    {
                        calcMem = calcStore.NativeCalculationMembers[potentialraw.Key];
                        return true;
                    }
                }
            }
            else if (Calculations.TryGetValue(mem, out var calc))
            {
                if (calc is MdxCalculation mdx1)
                {
                    foreach (var potentialmdx in calcStore.Calculations)
                    {
                        if (potentialmdx.Value is MdxCalculation mdx2 && CalculationsMatch(mdx1, mdx2))
                        {
                            calcMem = potentialmdx.Key;
                            return true;
                        }
                    }

                }
            }

            calcMem = default;
            return false;
        }

        /// <summary>
        /// Server calculated members match on identical MDX text, tabular aggregates on table,
        /// column, hierarchy and aggregate; any other pairing, including mixed types, does not
        /// match.
        /// </summary>
        bool CalculationsMatch(CalculatedMember x, CalculatedMember y)
        {
            if (x is ServerCalculatedMember scm1 && y is ServerCalculatedMember scm2)
                return scm1.Mdx == scm2.Mdx;
            if (x is TabularAggregateMeasure tam1 && y is TabularAggregateMeasure tam2)
                return tam1.TableName == tam2.TableName && tam1.ColumnName == tam2.ColumnName && tam1.HierarchyUniqueName == tam2.HierarchyUniqueName && tam1.Aggregate == tam2.Aggregate;

            return false;
        }

        bool CalculationsMatch(MdxCalculation x, MdxCalculation y)
        {
            return x.Mdx == y.Mdx;
        }

        /// <summary>
        /// Returns, for the dimension's members, values added up over the current cellset within
        /// the slice. Results are cached per dimension and slice members, and with UseGenerate also
        /// split by the members of the outer dimensions. Needs _cellset from ExecuteQueryReader.
        /// </summary>
        internal Dictionary<TMember, object> GetAggregates(Dimension dim, DimensionCollection slice, TMember[] outer)
        {
            if (!_cachedDimensionAggregates.TryGetValue(dim.UniqueName, out var dataByMembers))
            {
                dataByMembers = new Dictionary<TMember[], Dictionary<TMember[], Dictionary<TMember, object>>>(MemberArrayEqualityComparer);
                _cachedDimensionAggregates.Add(dim.UniqueName, dataByMembers);
            }

            var sliceMembers = GetSliceMembers(slice, false);

            if (!dataByMembers.TryGetValue(sliceMembers, out var results))
            {
                results = CalculateAggregates(dim, slice, sliceMembers);
                dataByMembers.Add(sliceMembers, results);
            }

            // Without UseGenerate every cell was stored under the empty prefix, so the empty array
            // is the key.
            TMember[] key = UseGenerate(dim) ? outer : new TMember[0];
            if (!results.TryGetValue(key, out var ss))
            {
                // A missing prefix gets a fresh empty dictionary, which is not stored in the
                // cache.
                return new Dictionary<TMember, object>(MemberEqualityComparer);
            }
            return ss;

        }

        /// <summary>
        /// Walks every cell in the slice, keys it by the member of this dimension in the cell's
        /// axis tuple and, with UseGenerate, by the members of the dimensions before it on that
        /// axis, and merges the cell value into that entry.
        /// </summary>
        private Dictionary<TMember[], Dictionary<TMember, object>> CalculateAggregates(Dimension dim, DimensionCollection slice, TMember[] sliceMembers)
        {
            Dictionary<TMember[], Dictionary<TMember, object>> results = new Dictionary<TMember[], Dictionary<TMember, object>>(MemberArrayEqualityComparer);

            bool usegen = UseGenerate(dim);
            int axisPos = Axis.GetAxisPosition(dim.Dimensions.Axis.ID);
            int dimPosInAxis = dim.Dimensions.IndexOf(dim);
            var sliceCellPositions = GetSlicePositions(slice, sliceMembers);
            for (int i = 0; i < sliceCellPositions.Length; i++)
            {
                // A null position list means the slice does not fix that axis, so all its
                // positions are used.
                if (sliceCellPositions[i] == null) sliceCellPositions[i] = Enumerable.Range(0, _cellset.AxesSizes[i]);
            }

            int[] totalAxesSizes = QueryReaderHandler.GetTotalSizes(_cellset.AxesSizes);
            foreach (var pos in sliceCellPositions.IterateCells())
            {
                int tot = QueryReaderHandler.GetCellOrdinalFromTotalSizes(totalAxesSizes, pos);
                CellInfo ci = _cellset.GetCellData(tot);

                MemberInfo<TMember>[] tuple = _cellset.AxisTuples[axisPos][pos[axisPos]];
                TMember key = tuple[dimPosInAxis].Member;

                TMember[] key2;
                if (usegen)
                {
                    // For a dimension at position 2 on its axis the prefix is the members at
                    // positions 0 and 1, so identical members under different outer members are
                    // kept apart.
                    key2 = new TMember[dimPosInAxis];
                    for (int i = 0; i < dimPosInAxis; i++)
                    {
                        key2[i] = tuple[i].Member;
                    }
                }
                else
                {
                    key2 = new TMember[0];
                }

                if (!results.TryGetValue(key2, out var res))
                {
                    res = new Dictionary<TMember, object>(MemberEqualityComparer);
                    results.Add(key2, res);
                }

                UpdateAggregateValue<TMember>(res, key, ci);

            }

            return results;
        }

        /// <summary>
        /// Merges a cell into the entry for key: numbers are combined through Add with any double
        /// already there, or replace a non-double; text and bools are stored only when the key has
        /// no entry yet. Empty or missing cells change nothing.
        /// </summary>
        void UpdateAggregateValue<T>(Dictionary<T, object> aggs, T key, CellInfo cell)
        {
            if (cell?.Number != null)
            {
                if (aggs.TryGetValue(key, out var x) && x is double val)
                    aggs[key] = ((double?)val).Add(cell.Number);
                else
                    aggs[key] = cell.Number;
            }
            else if (cell?.Text != null && !aggs.ContainsKey(key))
            {
                aggs[key] = cell.Text;
            }
            else if (cell?.Bool != null && !aggs.ContainsKey(key))
            {
                aggs[key] = cell.Bool;
            }
        }

        // similar to the dimension GetAggregates, but returns the results on the acccess asked for
        internal Dictionary<TMember[], object> GetAggregates(Axis axis, DimensionCollection slice)
        {
            // Works like the dimension overload but caches per axis and keys each value by the
            // full axis tuple.
            if (!_cachedAxisAggregates.TryGetValue(axis.ID, out var dataByMembers))
            {
                dataByMembers = new Dictionary<TMember[], Dictionary<TMember[], object>>(MemberArrayEqualityComparer);
                _cachedAxisAggregates.Add(axis.ID, dataByMembers);
            }

            var sliceMembers = GetSliceMembers(slice, false);

            if (!dataByMembers.TryGetValue(sliceMembers, out var results))
            {
                results = CalculateAggregates(axis, slice, sliceMembers);
                dataByMembers.Add(sliceMembers, results);
            }

            return results;
        }

        /// <summary>
        /// Each cell's value goes under the members of its whole axis tuple, so cells that differ
        /// only on other axes are merged.
        /// </summary>
        private Dictionary<TMember[], object> CalculateAggregates(Axis axis, DimensionCollection slice, TMember[] sliceMembers)
        {
            Dictionary<TMember[], object> results = new Dictionary<TMember[], object>(MemberArrayEqualityComparer);

            int axisPos = Axis.GetAxisPosition(axis.ID);
            var sliceCellPositions = GetSlicePositions(slice, sliceMembers);
            for (int i = 0; i < sliceCellPositions.Length; i++)
            {
                if (sliceCellPositions[i] == null) sliceCellPositions[i] = Enumerable.Range(0, _cellset.AxesSizes[i]);
            }

            int[] totalAxesSizes = QueryReaderHandler.GetTotalSizes(_cellset.AxesSizes);
            foreach (var pos in sliceCellPositions.IterateCells())
            {
                int tot = QueryReaderHandler.GetCellOrdinalFromTotalSizes(totalAxesSizes, pos);
                CellInfo ci = _cellset.GetCellData(tot);

                var axisTuple = _cellset.AxisTuples[axisPos][pos[axisPos]];
                var dimKey = new TMember[axisTuple.Length];
                for (int i = 0; i < axisTuple.Length; i++)
                {
                    dimKey[i] = axisTuple[i].Member;
                }

                UpdateAggregateValue<TMember[]>(results, dimKey, ci);

            }

            return results;
        }

        /// <summary>
        /// Converts the slice members into, per cellset axis, the positions whose tuples agree with
        /// them; axes the slice leaves alone get null. Dimensions on filters or not in the cellset
        /// are skipped.
        /// </summary>
        private IEnumerable<int>[] GetSlicePositions(DimensionCollection slice, TMember[] sliceMembers)
        {
            var axInfoFlat = _cellset.AxisInfos.SelectMany(axInfo => axInfo, (axInfo, dimInfo) => dimInfo).ToArray();

            // Build the lookup table
            TMember[][] axisMemsBySlice = new TMember[_cellset.AxesSizes.Length][];
            int measAxisPos = -1, measDimPos = -1;
            for (int i = 0; i < slice.Count; i++)
            {
                var dim = slice[i];

                TMember sliceMem = sliceMembers[i];
                // A null slice member puts no constraint on its dimension.
                if (IsNull(sliceMem)) continue;

                // The axis dimension is found by exact, case-sensitive name comparison.
                var axInfo = axInfoFlat.FirstOrDefault(d => d.UniqueName == dim.UniqueName);
                if (axInfo == null) continue; // filter or not used

                int axIdx = axInfo.Axis;
                int dimIdx = _cellset.AxisInfos[axIdx].IndexOf(axInfo);

                // Each axis gets a search tuple as long as its dimension list; positions left
                // default act as wildcards in TuplesMatch.
                if (axisMemsBySlice[axIdx] == null) axisMemsBySlice[axIdx] = new TMember[_cellset.AxisInfos[axIdx].Count];
                axisMemsBySlice[axIdx][dimIdx] = sliceMem;

                if (dim.DimensionType == DimensionTypes.Measures)
                {
                    measAxisPos = axIdx;
                    measDimPos = dimIdx;
                }
            }

            // Find corresponding axis positions
            var membersOnAxis = new IEnumerable<int>[_cellset.AxesSizes.Length];
            for (int axIdx = 0; axIdx < axisMemsBySlice.Length; axIdx++)
            {
                var searchMembers = axisMemsBySlice[axIdx];
                if (searchMembers != null)
                {
                    var matches = new List<int>();
                    var axTuples = _cellset.AxisTuples[axIdx];
                    for (int i = 0; i < axTuples.Count; i++)
                    {
                        if (TuplesMatch(axTuples[i], searchMembers))
                        {
                            matches.Add(i);
                        }
                    }

                    // When a measure in the slice matches nothing, it is retried as the matching
                    // native tabular aggregate, if one exists, and any hits are added.
                    if (axIdx == measAxisPos && matches.Count == 0 &&
                        SupportsNativeCalculatedMembers && NativeCalculations.Any() && TryConvertMeasureToTabAgg(searchMembers, measDimPos, out var searchMembers2))
                    {
                        for (int i = 0; i < axTuples.Count; i++)
                        {
                            if (TuplesMatch(axTuples[i], searchMembers2))
                            {
                                matches.Add(i);
                            }
                        }
                    }

                    membersOnAxis[axIdx] = matches;
                }
            }

            return membersOnAxis;
        }

        /// <summary>
        /// Reads the measure's aggregation table, column and aggregator from its properties and
        /// looks for a native tabular aggregate with the same three; on a hit, returns a copy of
        /// the slice tuple with that calculated member in the measure position. Missing properties
        /// or MetadataException give false.
        /// </summary>
        bool TryConvertMeasureToTabAgg(TMember[] sliceTup, int measDimIdx, out TMember[] newSliceTup)
        {
            try
            {
                var measMem = sliceTup[measDimIdx];
                var measUn = GetUniqueNameFromMember(Report.MeasuresHierarchyUniqueName, measMem);

                // Current implementation is MDX-only - needs props which are normally fetched as part of query
                var measProps = Accessor.GetMeasureProps(Connection, measUn);
                if (measProps.TryGetValue("XL3_MEAS_AGG_TABLE", out var aggTbl)
                    && measProps.TryGetValue("XL3_MEAS_AGG_COLUMN", out var aggCol)
                    && measProps.TryGetValue("MEASURE_AGGREGATOR", out var aggregator))
                {
                    var tabAggType = Properties.Measure.Aggregates.ToTabular(aggregator);

                    var match = NativeCalculations.FirstOrDefault(
                        x => x.Value is TabularAggregateMeasure m && m.TableName == aggTbl && m.ColumnName == aggCol && m.Aggregate == tabAggType);
                    // FirstOrDefault yields a default pair when nothing matches, and the key must
                    // also resolve to a member before the swap is made.
                    if (match.Key != null && NativeCalculationMembers.TryGetValue(match.Key, out var calc))
                    {
                        newSliceTup = new TMember[sliceTup.Length];
                        Array.Copy(sliceTup, newSliceTup, sliceTup.Length);
                        newSliceTup[measDimIdx] = calc;
                        return true;
                    }
                }
            }
            catch (MetadataException)
            { }

            newSliceTup = null;
            return false;
        }

        /// <summary>
        /// A tuple matches when every non-null search entry equals the axis member at the same
        /// position; null entries match anything, so an all-null search matches every tuple.
        /// </summary>
        private bool TuplesMatch(MemberInfo<TMember>[] memberInfos, TMember[] sliceTup)
        {
            for (int i = 0; i < memberInfos.Length; i++)
            {
                var mest = memberInfos[i];
                var tst = sliceTup[i];

                if (!IsNull(tst) && !MemberEqualityComparer.Equals(mest.Member, tst))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether more extra calculation axis is required or not
        /// </summary>
        bool HasExtraAxisForCalculations => _movedDimensions?.Count > 0;

        /// <summary>
        /// Indicates if during a conversion, any member of the passed dimension should be grouped together with the same member on the OUTER axis
        /// </summary>
        public bool UseGenerate(Dimension dim)
        {
            if (dim.Dimensions?.Axis == null)
            {
                return false;
            }
            return UseGenerate(dim.Dimensions.Axis);
        }

        /// <summary>
        /// Indicates if during a conversion, any member on the passed axis should be grouped with the same member on the OUTER axis
        /// </summary>
        public bool UseGenerate(Axis axis)
        {
            return axis.SetCombinationMode == AxisSetCombinationModes.LinkedThroughAxis;
        }

        /// <summary>
        /// MDX allows filters to have multiple members selected
        /// This variable contains an array of multiple member specifiers for each filter
        /// </summary>
        public TMember[][] AllFilters { get; private set; }

        /// <summary>
        /// Aggregegates are normally not created in an OLAP cube for filters, but as we need at least one member for every filter
        /// we choose to do a full aggregate of all members for a filter (which often already exists as an Aggregate member in the cube)
        /// This variable contains an array of single (although it may be Null) member specifiers for each filter
        /// </summary>
        public TMember[] AggregatedFilters { get; private set; }

        /// <summary>
        /// Cache for GetSliceMembers, keyed by the slice list instance; never cleared.
        /// </summary>
        private Dictionary<IList<Dimension>, TMember[]> _sliceCache = new Dictionary<IList<Dimension>, TMember[]>();

        /// <summary>
        /// Keeps a lazy Concat chain, so members added for a dimension more than once appear in it
        /// more than once.
        /// </summary>
        private void AddMembersForResultsCellset(string dimension, IEnumerable<TMember> members)
        {
            if (MembersForResultsCellset.TryGetValue(dimension, out var currentMembers))
                MembersForResultsCellset[dimension] = currentMembers.Concat(members);
            else
                MembersForResultsCellset.Add(dimension, members);
        }

        /// <summary>
        /// Convert the input <see cref="Report"/> into an internal structure ready to pass to the back end
        /// </summary>
        /// <param name="axes"></param>
        /// <returns></returns>
        public TupleQuery<TKey> Convert(params Axes[] axes)
        {
            // Stays null unless a pivot was needed, and the finally block tests that before
            // undoing anything.
            List<(string, Axes, Axes, bool)> pivotMoves = null;

            try
            {
                ConversionPhase = ConversionPhases.GenerateQuery;

                // Builds the query and also sets TupleQuery, ReportConvertor, the filter arrays
                // and any moved dimensions.
                TupleQuery<TKey> convertedRep = ConvertAxes(axes);

                // Unlike ExecuteQueryReader, the returned query stays unpivoted; only moves
                // flagged as changing the original query are undone on Report in finally.
                if (MustPivotAfterRows(convertedRep))
                {
                    UnPivotQuery(convertedRep, out var _, out pivotMoves);
                }

                ConversionPhase = ConversionPhases.Completed;

                return convertedRep;
            }
            finally
            {
                // UnPivotQuery may have changed server settings on original report used for
                // query so switch these back again
                if (pivotMoves != null)
                    RePivotQuery(Report, pivotMoves.Where(x => x.Item4) /* were ServerQuery changed */);

                // Reset any moved sliced dimensions
                ResetMovedDimensions();
            }
        }

        /// <summary>
        /// Builds the TupleQuery: resolves selections without data, works out filters and what
        /// calculations need, puts each filter's keys on the filter axis, writes each axis as
        /// member sets or tuple sets with calculation keys removed, checks that no dimension sits
        /// on two axes, moves dimensions that need an extra calculation axis, and builds exclusion
        /// specs.
        /// </summary>
        private TupleQuery<TKey> ConvertAxes(params Axes[] axes)
        {
            // Sets the TupleQuery property too, so later calls see this conversion.
            TupleQuery<TKey> conv = TupleQuery = CreateTupleQuery();

            ReportConvertor = new ReportConvertor<TMember, TKey>(this, Report, axes);

            // Colon definitions are registered before selections are resolved, so they can be
            // found by name while resolving.
            RegisterMdxColonDefinitions();

            // For a view only filter selections are resolved; the filters must be resolved before
            // the filter arrays and calculation requirements are read below.
            if (IsView)
                ReportConvertor.ResolveFilterSelectionsWithoutData();
            else
                ReportConvertor.ResolveSelectionsWithoutData();
            // the filters must already be in place in the convertor, so we can resolve them, and the calculations require it

            (AllFilters, AggregatedFilters) = GetFilterSelectionsAndAggregates();
            Dictionary<string, HashSet<TMember>> membersForSetsInSlices;
            Dictionary<string, HashSet<TMember>> calcSearches;
            Dictionary<Axes, HashSet<TMember[]>> calcSearches2;
            using (Logger.DebugTimer("GetSetSliceMembers"))
            {
                // Members picked by slice expressions are added to the result cellset and, for
                // axis dimensions, to the query keys further down.
                membersForSetsInSlices = GetSetSliceMembers();
                foreach (var kvp in membersForSetsInSlices)
                    AddMembersForResultsCellset(kvp.Key, kvp.Value);
            }
            // Finds the members and tuples that calculations need, given the aggregated filters;
            // this may turn QueryHasMdxCalculations off.
            using (Logger.DebugTimer("GetCalculatedMembers"))
                (calcSearches, calcSearches2) = GetCalculatedMembers(AggregatedFilters);

            var dimsRequiredOnExtraAxis = new List<string>();

            int filtCnt = 0;
            // filtCnt walks ReportConvertor.Filters in step with AllFilters, since both come from
            // that list in the same order.
            foreach (var conv2 in ReportConvertor.Filters)
            {
                Dimension convertedDim = conv.FindDimension(conv2.Dimension.UniqueName);
                TMember[] filtMembers = AllFilters[filtCnt];

                // convert MemberSelections to MemberSets and move onto filter axis
                var dimKeys = new HashSet<TKey>(filtMembers.Select(x => x.Key), KeyEqualityComparer);

                // A filter dimension that calculations touch may get a default member, the
                // calculations' keys, or a move to the extra axis.
                bool recurseCalcs = false;
                if (calcSearches.TryGetValue(convertedDim.UniqueName, out var calcMems))
                    recurseCalcs = CheckFiltersForCalculations(filtCnt, convertedDim, filtMembers, dimKeys, calcMems);

                // Client calculation keys are removed before the selection is built, because the
                // source cannot evaluate them.
                RemoveCalculationKeys(convertedDim.UniqueName, dimKeys);

                // With one key left or none there is nothing to split on an extra axis.
                if (dimKeys.Count < 2) recurseCalcs = false;

                convertedDim.MemberSelections.Add(new MemberSelection(new MemberSetSelectionItem<TKey>(dimKeys), MemberSelectionType.Member));
                convertedDim.Move(Axes.Filters);

                if (recurseCalcs && dimKeys.Count > 1)
                    dimsRequiredOnExtraAxis.Add(convertedDim.UniqueName);


                filtCnt++;
            }

            // Dimensions used only by calculations go onto the filter axis as well, with their
            // default member, and may also need the extra axis.
            CheckUnusedForCalculations(conv, calcSearches, dimsRequiredOnExtraAxis);

            Axes captionedAxisID = Axes.Unused;
            // Each converted axis becomes either one tuple set or one member set per dimension,
            // and captionedAxisID ends as the last axis written, which later fixes where the extra
            // axis goes.
            foreach (var convAxis in ReportConvertor.Axes)
            {
                Axis ax = conv.Axes[convAxis.Axis.ID];
                Axis ax2 = conv.OriginalQuery.Axes[convAxis.Axis.ID];

                CopySettings(ax2, ax);

                // Tuple axes send their exact tuples plus any tuples calculations need, with
                // tuples that hold a client calculation key dropped.
                if (convAxis.UseTuplesForQuery)
                {
                    var allDims = convAxis.Dimensionality.ToArray();

                    IEnumerable<TKey[]> allRows = convAxis.TuplesForQuery.Select(GetKeys);

                    if (calcSearches2.TryGetValue(convAxis.Axis.ID, out var extras))
                        allRows = allRows.Concat(extras.Select(GetKeys));

                    HashSet<TKey[]> keys = new HashSet<TKey[]>(GetCalulationlessTuples(allDims, allRows, calcSearches), KeyArrayEqualityComparer);

                    TupleSetSelectionItem<TKey> item = new TupleSetSelectionItem<TKey>(allDims, keys);
                    // Drill information is attached only when the back end supports drilling down.
                    if (SupportsDrillDown)
                        item.DrilledKeys = convAxis.GetAxisDrills();

                    MemberSet memset = new MemberSet();
                    memset.MemberSelections.Add(new MemberSelection(item, MemberSelectionType.Member));

                    ax.MemberSets.Add(memset);

                    captionedAxisID = convAxis.Axis.ID;
                }
                else
                {
                    // nameCnt walks the dimension convertors in step with MembersForQuery, which
                    // assumes both list the axis dimensions in the same order.
                    int nameCnt = 0;
                    foreach (var (dimUn, nextSelOnAxis) in convAxis.MembersForQuery)
                    {
                        IEnumerable<TMember> allSetsMids = nextSelOnAxis;

                        if (calcSearches.TryGetValue(dimUn, out var extras))
                            allSetsMids = allSetsMids.Concat(extras);

                        if (membersForSetsInSlices.TryGetValue(dimUn, out var members))
                            allSetsMids = allSetsMids.Concat(members);

                        Dimension convertedDim = conv.FindDimension(dimUn);
                        Dimension convertedDim2 = conv.OriginalQuery.FindDimension(dimUn);
                        CopySettings(convertedDim2, convertedDim);

                        // Joins the axis members, the members calculations need and the slice
                        // members into one key set; duplicates fall away in the HashSet.
                        HashSet<TKey> dimKeys = new HashSet<TKey>(allSetsMids.Select(x => x.Key), KeyEqualityComparer);

                        RemoveCalculationKeys(dimUn, dimKeys);

                        HashSet<TKey> nochildkeys = null;
                        // Drilled keys are taken only for axes with per-dimension selections and
                        // when drilling is supported; otherwise DrilledKeys stays null.
                        if (SupportsDrillDown && convAxis.Axis.UsingDimensionSelections && convAxis.DimensionConvertors[nameCnt].TryGetDrilledMemberKeys(out var drillkeys))
                        {
                            nochildkeys = drillkeys;
                        }

                        MemberSetSelectionItem<TKey> item = new MemberSetSelectionItem<TKey>(dimKeys)
                        {
                            DrilledKeys = nochildkeys
                        };
                        convertedDim.MemberSelections.Add(new MemberSelection(item, MemberSelectionType.Member));

                        convertedDim.Move(convAxis.Axis.ID);

                        captionedAxisID = convAxis.Axis.ID;

                        nameCnt++;
                    }

                    // Zip stops at the shorter sequence, so set functions are copied only for
                    // dimensions that have an entry in both.
                    foreach (var (dim, setFunIq) in ax.Dimensions.Zip(convAxis.SetFunctionsForQuery, (dim, funcs) => (dim, funcs)))
                    {
                        var setFuns = setFunIq.ToArray();

                        if (setFuns.Any())
                        {
                            // Set functions are cloned while the unknown-element reader is active,
                            // so parts the serialiser does not know are still read during the
                            // copy.
                            using (new UnknownElementReader(GetUnknownElementReader()))
                            {
                                foreach (SetFunction anc in setFuns)
                                {
                                    var clone = SetFunction.Clone(anc);
                                    dim.SetFunctions.Add(clone);
                                }
                            }
                        }
                    }

                }
            }

            // Runs after all axes are written, so a dimension placed both as a filter and on an
            // axis, or on two axes, throws here.
            ValidateReportLayout();

            // Dimensions that must be split for calculations move, in both Report and the
            // converted query, to the axis after the last one written, and their old axes are
            // recorded so ResetMovedDimensions can undo the Report's moves.
            if (dimsRequiredOnExtraAxis.Any())
            {
                _movedDimensions = new List<(string, Axes)>();
                var newFilt = Axis.GetNextAxis(captionedAxisID);
                foreach (var dimUn in dimsRequiredOnExtraAxis)
                {
                    var originalDim = Report.FindDimension(dimUn);
                    var axis = originalDim.Dimensions.Axis.ID;
                    originalDim.Move(newFilt);
                    conv.FindDimension(dimUn).Move(newFilt);
                    _movedDimensions.Add((dimUn, axis));
                }
            }

            // Exclusion specs depend on ReportConvertor.Axes, so they are built once the axes are
            // final.
            BuildExcludedTupleSpecs();

            return conv;
        }

        /// <summary>
        /// Groups every filter and axis dimension by name; if [Date] is both a filter and on Rows
        /// the message reads "[Date] can not be on multiple axes. Found on Filters, Rows.", one
        /// line per clashing dimension.
        /// </summary>
        private void ValidateReportLayout()
        {
            var fmap = ReportConvertor.Filters.Select(d => (d.Dimension.UniqueName, Axes.Filters));

            var amap = ReportConvertor.Axes.SelectMany(
                ax => ax.Dimensionality,
                (ax, dim) => (dim, ax.Axis.ID));

            var invalid = fmap.Concat(amap)
                .GroupBy(dimAndAx => dimAndAx.Item1)
                .Where(grp => grp.Count() > 1);

            if (invalid.Any())
            {
                throw new InvalidOperationException(String.Join(Environment.NewLine,
                    invalid.Select(d => $"{d.Key} can not be on multiple axes. Found on {d.Select(pair => pair.Item2.ToString()).Join(", ")}.")));
            }
        }

        /// <summary>
        /// Maps a tuple of members to their keys, position by position.
        /// </summary>
        private TKey[] GetKeys(TMember[] tup)
        {
            TKey[] res = new TKey[tup.Length];
            for (int i = 0; i < res.Length; i++)
                res[i] = tup[i].Key;

            return res;
        }

        /// <summary>
        /// Without client calculations the tuples pass through untouched; otherwise they are
        /// filtered lazily as they are enumerated.
        /// </summary>
        private IEnumerable<TKey[]> GetCalulationlessTuples(string[] dimensionality, IEnumerable<TKey[]> tups, Dictionary<string, HashSet<TMember>> membersForCalculations)
        {
            if (!HasCalculations)
                return tups;
            else
                return GetCalulationlessTuplesImpl(dimensionality, tups, membersForCalculations);
        }

        /// <summary>
        /// Yields each tuple unless one of its keys is a client calculation; default keys are
        /// skipped when checking.
        /// </summary>
        IEnumerable<TKey[]> GetCalulationlessTuplesImpl(string[] dimensionality, IEnumerable<TKey[]> tups, Dictionary<string, HashSet<TMember>> membersForCalculations)
        {
            foreach (var tup in tups)
            {
                bool isCalculated = false;
                for (int index = 0; index < tup.Length; index++)
                {
                    var key = tup[index];
                    if (KeyEqualityComparer.Equals(key, default))
                        continue; // dimension not part of the selection (on filter?)

                    // A tuple is dropped if any of its keys is a client-side calculation, because
                    // the source cannot evaluate it. Native calculations stay, since the source
                    // evaluates them. The calculation readers fill in these tuples afterwards.
                    if (CalculationLookup.ContainsKey(key))
                    {
                        isCalculated = true; // it's calculated - do not yield this tuple
                        break;
                    }
                }

                if (!isCalculated)
                    yield return tup;
            }
        }

        /// <summary>
        /// Builds the query on top of the Report, lets the accessor rebuild it, copies report-level
        /// settings from its original query, and sets NonEmpty per axis when the back end supports
        /// it.
        /// </summary>
        private TupleQuery<TKey> CreateTupleQuery()
        {
            TupleQuery <TKey> tq = new TupleQuery<TKey>(Report);

            tq.Connection = Connection;

            Accessor.RebuildReport(tq);
            CopySettings(tq.OriginalQuery, tq);

            // These are the same dictionary and list objects as in _calcStore at this point, so
            // native calculations registered later in the current store also show up in the query.
            tq.NativeCalculations = NativeCalculations;
            tq.NativeCalculationUniqueNames = NativeCalculationUniqueNames;
            tq.NativeFilters = NativeFilters;

            if (SupportsNonEmptyAxes)
            {
                foreach (Axis ax in Report.Axes)
                {
                    tq.Axes[ax.ID].NonEmpty = ax.NonEmpty;
                }
            }

            return tq;
        }

        /// <summary>
        /// For each hierarchy that calculations need but the report does not place, adds that
        /// dimension as a filter holding the calculation keys plus the default member, and extends
        /// AllFilters and AggregatedFilters to match. It goes onto the extra axis when more than
        /// one key results.
        /// </summary>
        private void CheckUnusedForCalculations(TupleQuery<TKey> convertedRep, Dictionary<string, HashSet<TMember>> membersForCalculations, List<string> dimsRequiredOnExtraAxis)
        {
            foreach (var kvp in membersForCalculations)
            {
                var dimUn = kvp.Key;
                if (ReportConvertor.WhichAxis(dimUn) == Axes.Unused && kvp.Value.Count > 0)
                {
                    // we have calculations on a hierarchy we're not using, so we need to add a default member for that hierarchy to make sure the calcs work
                    // THIS ISN'T PLANNED TO WORK FOR RAGGED HIERARCHIES - THE COUNT OF UNIQUE PARENT MEMBERS WILL INIFLATE THE NUMBER OF PARENT ENTRIES THAT ARE SHOWN. NOT SURE HOW TO SOLVE THIS.

                    var dim = convertedRep.FindDimension(dimUn);

                    if (_addedFilterDimensions == null) _addedFilterDimensions = new List<Dimension>();
                    _addedFilterDimensions.Add(dim);

                    var dimKeys = new HashSet<TKey>(kvp.Value.Select(x => x.Key), KeyEqualityComparer);

                    var defmem = GetDefaultFilterMember(dim.UniqueName);

                    dimKeys.Add(defmem.Key);

                    dim.MemberSelections.Add(new MemberSelection(new MemberSetSelectionItem<TKey>(dimKeys), MemberSelectionType.Member));

                    TMember[] toadd = new[] { defmem };
                    AllFilters = AllFilters.ConcatOne(toadd).ToArray();
                    AggregatedFilters = AggregatedFilters.ConcatOne(AggregateFilters(new[] { toadd })[0]).ToArray();
                    dim.Move(Axes.Filters);

                    if (dimKeys.Count > 1)
                        dimsRequiredOnExtraAxis.Add(dim.UniqueName);
                }
            }
        }

        /// <summary>
        /// For a filter dimension with calculation needs: if the filter is itself a calculation
        /// whose keys equal the needed ones, split on the extra axis; otherwise make sure there is
        /// one filter member (default if none), add the calculation keys, and report whether that
        /// added any.
        /// </summary>
        private bool CheckFiltersForCalculations(int filtIdx, Dimension convertedDim, TMember[] filtMembers, HashSet<TKey> dimKeys, HashSet<TMember> calcs)
        {
            bool recurseCalcs = false;

            if (!IsNull(AggregatedFilters[filtIdx]) && Calculations.ContainsKey(AggregatedFilters[filtIdx]))
            {
                // filtered using calc
                var filtMask = calcs.Select(c => c.Key);
                if (dimKeys.SetEquals(filtMask))
                {
                    // filter and calc masks match - need to recurse on extra axis
                    return true;
                }
            }

            // More than one filter member throws here, because a single slice member is needed.
            CheckFilterSelections(convertedDim.UniqueName, filtMembers, out var addDefaultMember, out var defaultMember);
            if (addDefaultMember)
            {
                dimKeys.Add(defaultMember.Key);
                AllFilters[filtIdx] = new[] { defaultMember };
                AggregatedFilters[filtIdx] = defaultMember;
            }

            // The count before union tells whether the calculation keys were new to this filter.
            int previousDimCount = dimKeys.Count;

            // With one filter member and one new calculation key, dimKeys grows from 1 to 2 and
            // the dimension goes to the extra axis.
            dimKeys.UnionWith(calcs.Select(calc => calc.Key));

            if (dimKeys.Count > previousDimCount)
            {
                // Filtering by an unused sliced calculation
                recurseCalcs = true;
            }
            else if (previousDimCount == 1 && addDefaultMember)
            {
                // No filters and only unused sliced calcs? Can't dissect the calcs, and need another filter for a query anyway.
                dimKeys.Clear();
                // The only key was an added default and the calculations added nothing, so the
                // filter is emptied again and its aggregated member reset to default.
                AllFilters[filtIdx] = new TMember[] { };
                AggregatedFilters[filtIdx] = default;
            }

            return recurseCalcs;
        }

        /// <summary>
        /// Copies report-level and per-axis settings; the axis loop assumes from has every axis id
        /// that to has.
        /// </summary>
        private void CopySettings(Report from, Report to)
        {
            to.Comment = from.Comment;
            to.WarnOnInvalidMembers = from.WarnOnInvalidMembers;
            to.MemberMergingMode = from.MemberMergingMode;
            to.ServerQueryMode = from.ServerQueryMode;
            // AddRange adds to the target's cell properties rather than replacing them.
            to.CellProperties.AddRange(from.CellProperties);
            var defaultMemberType = from.DefaultMemberType?.Value;
            if (defaultMemberType != null)
                to.DefaultMemberType = new StringVariable(defaultMemberType);

            if (from.View != null) to.View = new StringVariable(from.View.Value);

            foreach (Axis ax in to.Axes)
            {
                var fromAx = from.Axes[ax.ID];

                ax.ExcludeCalcMembers = fromAx.ExcludeCalcMembers;
                ax.MaximumSize = fromAx.MaximumSize;
            }
        }

        /// <summary>
        /// Member properties are copied as new objects built from level unique name and name, so
        /// the two reports do not share them.
        /// </summary>
        private void CopySettings(Axis from, Axis to)
        {
            to.MemberProperties.AddRange(from.MemberProperties.Select(mp => new MemberProperty(mp.LevelUniqueName, mp.Name)));
        }

        private void CopySettings(Dimension from, Dimension to)
        {
            to.MemberProperties.AddRange(from.MemberProperties.Select(mp => new MemberProperty(mp.LevelUniqueName, mp.Name)));

            to.Subtotal.CopyFrom(from.Subtotal);
        }

        /// <summary>
        /// Zero members asks for the hierarchy's default, one is fine as it is, and more than one
        /// throws.
        /// </summary>
        private void CheckFilterSelections(string hierUn, TMember[] filtMembers, out bool addDefaultMember, out TMember defaultMember)
        {
            addDefaultMember = false;
            defaultMember = default;
            switch (filtMembers.Length)
            {
                case 0:
                    // no filter specified - use default
                    // Use hier default, if hier in filter has no default it should throw, otherwise check current dim as a default, it may not have been defined as a filter
                    defaultMember = GetDefaultFilterMember(hierUn);
                    addDefaultMember = true;
                    break;
                case 1:
                    break;
                default:
                    // Can't query without a filter for each hierarchy
                    throw new InvalidOperationException("Cannot have a calculation on a headers hierarchy with multiple selections, hierarchy " + hierUn);
            }
        }

        /// <summary>
        /// Gets the default member name for the filter axis and resolves it by key; a missing
        /// default throws InvalidOperationException, a key not in the hierarchy throws
        /// MetadataException.
        /// </summary>
        private TMember GetDefaultFilterMember(string hierUn)
        {
            var defUn = GetDefaultMemberForEmptySelections(Axes.Filters, hierUn);
            if (defUn == null)
            {
                throw new InvalidOperationException("Cannot have a calculation on a headers hierarchy with no selection or default member, hierarchy " + hierUn);
            }
            TKey key = GetKeyFromUniqueName(hierUn, defUn);
            if (!GetHierarchyMembers(hierUn).memberLookupByKey.TryGetValue(key, out var defmem))
            {
                throw new MetadataException("Cannot find the key " + key.ToString());
            }

            return defmem;
        }

        /// <summary>
        /// Reads each filter-axis dimension's first selection as a key set; a dimension with no
        /// selection, or a different item type, gives an empty set.
        /// </summary>
        protected HashSet<TKey>[] GetResolvedFilterSelections()
        {
            return (from d in TupleQuery.Axes[Axes.Filters].Dimensions
                    select d.MemberSelections.FirstOrDefault()?.Item as MemberSetSelectionItem<TKey>
                    into item
                    select (item?.Keys ?? new HashSet<TKey>())).ToArray();
        }

        /// <summary>
        /// One array per report filter, in filter order; a filter with no members gives an empty
        /// array.
        /// </summary>
        private TMember[][] GetFilterSelections()
        {
            return (from f in ReportConvertor.Filters
                    select f.MembersForQuery?.ToArray() ?? Array.Empty<TMember>()).ToArray();
        }

        private (TMember[][] allFilters, TMember[] aggregatedFilters) GetFilterSelectionsAndAggregates()
        {
            var filts = GetFilterSelections();
            var aggFilts = AggregateFilters(filts);

            return (filts, aggFilts);
        }

        /// <summary>
        /// Some queries don't support multiple filter selections, so we need to aggregate that to a single member
        /// </summary>
        private TMember[] AggregateFilters(TMember[][] filterSelections)
        {

            // One entry per filter: empty selections stay default, single selections keep their
            // member, and several members stay default when the back end takes multiple filter
            // members, otherwise they become a new registered aggregate calculation.
            TMember[] result = new TMember[filterSelections.Length];
            for (int i = 0; i < filterSelections.Length; i++)
            {
                int length = filterSelections[i].Length;
                if (length == 0)
                {
                    continue; // no entries - can ignore
                }

                if (length == 1)
                {
                    result[i] = filterSelections[i][0];
                }
                else if (!SupportsMultipleFilterSelections)
                {
                    // Maps the dimension's aggregate type to an MDX function name, with any other
                    // value giving "Aggregate".
                    static string GetAggFuncName(AggregateTypes agg)
                    {
                        switch (agg)
                        {
                            case AggregateTypes.Sum: return "Sum";
                            case AggregateTypes.Average: return "Avg";
                            case AggregateTypes.Min: return "Min";
                            case AggregateTypes.Max: return "Max";
                            case AggregateTypes.Count: return "Count";
                            default: return "Aggregate";
                        }
                    }

                    Dimension dim = ReportConvertor.Filters[i].Dimension;
                    var fname = GetAggFuncName(dim.AggregateFunction);
                    // For Sum over a "Region" filter with two members the caption is "Sum of
                    // Region" and the MDX is "Sum({un1, un2})", with the members' unique names
                    // from the back end.
                    var calcName = fname + " of " + dim.Caption;
                    var calcUn = Accessor.FixMemberName(calcName, dim.UniqueName);
                    var calcmdx = fname + "({" + filterSelections[i].Select(x => GetUniqueNameFromMember(dim.UniqueName, x)).Join(", ") + "})";

                    var calc = CreateCalculatedMember(calcName);

                    // Registered like any other calculation, so a later call with the same unique
                    // name or member key would throw on the duplicate.
                    RegisterCalculatedMember(calc, calcmdx, calcUn);

                    result[i] = calc;
                }
            }

            return result;
        }

        /// <summary>
        /// Turns each colon definition that the parser recognises into a calculated member with its
        /// query text, named under DummyDimUn; others are skipped.
        /// </summary>
        void RegisterMdxColonDefinitions()
        {
            if (Report.MdxColonDefinitions != null)
            {
                foreach (var mdx in Report.MdxColonDefinitions.Value)
                {
                    if (MdxParser.IsMdxColonMember(mdx, out string qry, out string caption))
                    {
                        var mem = CreateCalculatedMember(caption);
                        var un = Accessor.FixMemberName(caption, DummyDimUn);
                        RegisterCalculatedMember(mem, qry, un);
                    }
                }
            }
        }

        private void AfterMembersRetrieved(Cellset<TMember, TKey> cellset)
        {
            ReportConvertor.AfterMembersRetrieved(cellset);
        }

        private void AfterDataRetrieved(Cellset<TMember, TKey> cellset)
        {
            ReportConvertor.AfterDataRetrieved(cellset);
        }

        /// <summary>
        /// Evaluates the MDX calculations over the cellset, with the extra-axis cellset when there
        /// is one, and returns the reader's new cellset.
        /// </summary>
        private Cellset<TMember, TKey> ExecuteCalculations(Cellset<TMember, TKey> cellset, Cellset<TMember, TKey> cellsetWithCalculationAxis)
        {
            var reader = new MdxCalculationExecutionReader<TMember, TKey>(this, AggregatedFilters, cellset, cellsetWithCalculationAxis);
            reader.ReadAll();
            return reader.CalculatedCellset;
        }

        private void UpdateCellsetNulls(Cellset<TMember, TKey> cellset)
        {
            // -1 as the operator turns null conversion off; otherwise numeric cells meeting the
            // operator and value become null.
            if ((int)Report.ConvertToNullOperator.Value != -1)
            {
                Predicate<double?> predicate = NumericExtensions.GetPredicate(Report.ConvertToNullOperator.Value, Report.ConvertToNullValue.Value, null);
                cellset.ReplaceValuesWithNull(ci => ci.Number.HasValue && predicate(ci.Number));
            }
        }

        /// <summary>
        /// Output also goes through a calculation reader, using the aggregated filters.
        /// </summary>
        private void OutputAll(Cellset<TMember, TKey> cellset, QueryReaderHandler handler)
        {
            var reader = new OutputCalculationExecutionReader<TMember, TKey>(this, AggregatedFilters, cellset, handler);
            reader.ReadAll();
        }

        /// <summary>
        /// Set by RemoveCalculationKeys and read by MustExecuteQuery; once true it stays true for
        /// the convertor.
        /// </summary>
        private bool _hasNoDatabaseMeasures;

        private bool MustExecuteQuery()
        {
            if (_hasNoDatabaseMeasures)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Removes client calculation keys from a selection; when that empties a non-empty measures
        /// selection, the query has no source measures and will not be sent.
        /// </summary>
        private void RemoveCalculationKeys(string hierarchy, HashSet<TKey> dimKeys)
        {
            if (!HasCalculations)
                return;

            var cnt = dimKeys.Count;

            dimKeys.ExceptWith(Calculations.Keys.Select(m => m.Key));

            var newCnt = dimKeys.Count;

            if (cnt > 0 && newCnt == 0 && hierarchy == Report.MeasuresHierarchyUniqueName)
            {
                _hasNoDatabaseMeasures = true;
            }
        }

        /// <summary>
        /// Without MDX calculations nothing is searched and empty lookups are returned; otherwise a
        /// requirements reader reports the members per hierarchy and tuples per axis the
        /// calculations need.
        /// </summary>
        private (Dictionary<string, HashSet<TMember>> calcSearches, Dictionary<Axes, HashSet<TMember[]>> calcSearches2) GetCalculatedMembers(TMember[] filters)
        {
            if (!HasMdxCalculations)
            {
                // no MDX calcs - nothing to search for within the calcs
                QueryHasMdxCalculations = false;
                return (new Dictionary<string, HashSet<TMember>>(), new Dictionary<Axes, HashSet<TMember[]>>());
            }
            var calcReader = new CalculationRequirementsReader<TMember, TKey>(this, filters);
            calcReader.ReadAll();
            QueryHasMdxCalculations = calcReader.QueryHasMdxCalculations;
            return (calcReader.HierarchyKeys, calcReader.TupleKeys);
        }

        /// <summary>
        /// Resolves every slice dimension found in the report to one member, registering any
        /// calculations created on the way, and groups the members that are not null by dimension
        /// unique name.
        /// </summary>
        private Dictionary<string, HashSet<TMember>> GetSetSliceMembers()
        {
            var slice = new ReportSliceDimensionIterator(Report);
            slice.FindObjects(ReportObjectIterator.ObjectTypes.Dimension);
            var results = new Dictionary<string, HashSet<TMember>>();

            foreach (Dimension d in slice.SliceDimensions)
            {
                var sliceTuple = GetSliceMembers(new[] { d }, true);
                var sliceMem = sliceTuple[0];
                if (!IsNull(sliceMem))
                {
                    if (!results.TryGetValue(d.UniqueName, out var list))
                    {
                        list = new HashSet<TMember>(MemberEqualityComparer);
                        results.Add(d.UniqueName, list);
                    }
                    list.Add(sliceMem);
                }
            }
            return results;
        }

        /// <summary>
        /// These properties fill all the lookup tables on first use and may query the accessor at
        /// that point.
        /// </summary>
        internal Dictionary<string, string> DimensionUniqueNames
        {
            get
            {
                CheckUniqueNameLookupsPopulated();
                return _dimensionUniqueNames;
            }
        }
        internal Dictionary<string, string> HierarchyUniqueNames
        {
            get
            {
                CheckUniqueNameLookupsPopulated();
                return _hierarchyUniqueNames;
            }
        }
        internal Dictionary<string, string> LevelUniqueNames
        {
            get
            {
                CheckUniqueNameLookupsPopulated();
                return _levelUniqueNames;
            }
        }
        internal Dictionary<string, string> NamedSetUniqueNames
        {
            get
            {
                CheckUniqueNameLookupsPopulated();
                return _namedSetUniqueNames;
            }
        }
        internal Dictionary<string, string> NonMemberUniqueNames
        {
            get
            {
                CheckUniqueNameLookupsPopulated();
                return _nonMemberUniqueNames;
            }
        }

        private void CheckUniqueNameLookupsPopulated()
        {
            if (!_uniqueNamesPopulated)
            {
                PopulateUniqueNameLookups();
                _uniqueNamesPopulated = true;
            }
        }

        /// <summary>
        /// Builds case-insensitive tables mapping each name to its stored spelling, and a combined
        /// table of all non-member names where the first entry for a name wins.
        /// </summary>
        private void PopulateUniqueNameLookups()
        {
            var dims = Accessor.GetDimensions(Connection);
            var hiers = Accessor.GetHierarchies(Connection);
            var lvls = Accessor.GetLevels(Connection);

            // ToDictionary throws if two names differ only in case, since the comparer treats them
            // as equal.
            _dimensionUniqueNames = dims.Select(d => d["DIMENSION_UNIQUE_NAME"]).ToDictionary(x => x, x => x, UniqueNameComparer);
            _hierarchyUniqueNames = hiers.Select(h => h["HIERARCHY_UNIQUE_NAME"]).ToDictionary(x => x, x => x, UniqueNameComparer);
            _levelUniqueNames = lvls.Select(l => l["LEVEL_UNIQUE_NAME"]).ToDictionary(x => x, x => x, UniqueNameComparer);
            _namedSetUniqueNames = SessionCalculations.Values.OfType<SessionSet>().Select(x => x.GetCubelessCalculatedUniqueName()).ToDictionary(x => x, x => x, UniqueNameComparer);

            void add(Dictionary<string, string> dict)
            {
                foreach (var uns in dict)
                {
                    if (!_nonMemberUniqueNames.ContainsKey(uns.Key))
                        _nonMemberUniqueNames.Add(uns.Key, uns.Value);
                }
            }

            // Build holistic "[dim].[lvl]" -> "[luniquename]" lookup... they're unlikely to appear by themselves, but their dims will.
            var lvls2 = new Dictionary<string, string>(UniqueNameComparer);
            foreach (var lvl in lvls)
            {
                // A dimension [Date] with level name "Year" gives "[Date].[Year]", mapped to that
                // level's unique name; only the first level with a given combined name is kept.
                var uns = lvl["DIMENSION_UNIQUE_NAME"] + ".[" + lvl["LEVEL_NAME"].Replace("]", "]]") + "]";
                if (!lvls2.ContainsKey(uns))
                    lvls2.Add(uns, lvl["LEVEL_UNIQUE_NAME"]);
            }

            // Created before add runs, since add writes into it; tables are added in order
            // dimension, hierarchy, level, named set, then combined level names.
            _nonMemberUniqueNames = new Dictionary<string, string>(UniqueNameComparer);
            add(_dimensionUniqueNames);
            add(_hierarchyUniqueNames);
            add(_levelUniqueNames);
            add(_namedSetUniqueNames);
            add(lvls2);
        }

        /// <summary>
        /// Loads session calculation settings and calculations, registers the report's server
        /// calculated members (DAX as native, the rest as MDX), and, when supported, registers
        /// session DAX measures as native calculations.
        /// </summary>
        private void PopulateCalculations()
        {
            CalculationSettings = Accessor.GetSessionCalculationSettings(Connection);

            IReadOnlyList<ISessionCalculation> qda = Report.IncludeSessionCalculations ? Accessor.GetSessionCalculations(Connection) : new List<ISessionCalculation>().AsReadOnly();
            // Members and sets share one dictionary; Union drops only repeated (name, object)
            // pairs, so two different calculations with the same name make ToDictionary throw.
            SessionCalculations = qda
                .OfType<SessionMember>().Select(c => (c.GetCubelessCalculatedUniqueName(), (ISessionCalculation)c))
                .Union(qda.OfType<SessionSet>().Select(c => (c.GetCubelessCalculatedUniqueName(), (ISessionCalculation)c)))
                .ToDictionary(tup => tup.Item1, tup => tup.Item2, UniqueNameComparer);

            _registeredSessionCalculations = new Dictionary<string, TMember>(UniqueNameComparer);

            // Each server calculated member gets a new root calculated member whatever its query
            // type.
            foreach (var scmem in Report.ServerCalculatedMembers)
            {
                var main = CreateCalculatedMember(scmem.Caption, default);

                if (scmem.QueryType == QueryTypes.Dax)
                {
                    RegisterNativeCalculatedMember(main, scmem);
                }
                else
                {
                    RegisterCalculatedMember(main, scmem.Mdx, scmem.UniqueName, scmem.SolveOrder);
                }
            }

            if (SupportsNativeCalculatedMembers)
            {
                var tmeas = qda.OfType<SessionDaxMeasure>();
                if (tmeas.Any())
                {
                    var measHierUn = Accessor.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                    foreach (var m in tmeas)
                    {
                        var main = CreateCalculatedMember(m.Caption, default);

                        // The formula's leading "=" characters are stripped, so "=SUM(x)" is
                        // stored as "SUM(x)", and the unique name is built in the measures
                        // hierarchy read from the cube property.
                        var scm = new ServerCalculatedMember()
                        {
                            Caption = m.Caption,
                            UniqueName = Accessor.FixMemberName(m.Caption, measHierUn),
                            Mdx = m.Formula.TrimStart('='),
                            QueryType = QueryTypes.Dax
                        };

                        RegisterNativeCalculatedMember(main, scm);
                    }
                }
            }
        }

        protected internal abstract TMember CreateCalculatedMember(string caption, TMember parent = default);

        /// <summary>
        /// Parses MDX with no filter context, creating a convertor with no axes if none exists, so
        /// it can run before any conversion.
        /// </summary>
        public void Parse(string mdx, SessionCalculationType type)
        {
            if (ReportConvertor == null)
                ReportConvertor = new ReportConvertor<TMember, TKey>(this, Report, new Axes[0]);

            CreateEmptyMdxResolver().Parse(mdx, type);
        }

        public string[] GetDimensionality(SessionSet set)
        {
            if (ReportConvertor == null)
                ReportConvertor = new ReportConvertor<TMember, TKey>(this, Report, new Axes[0]);

            return CreateEmptyMdxResolver().CalculateDimensionality(set.Expression, null);
        }

        /// <summary>
        /// Unlike Parse, this uses the current filters, so ReportConvertor must already exist.
        /// </summary>
        internal MdxSet<TMember, TKey> GetSet(SessionSet set)
        {
            return CreateCurrentMdxResolver(out var filtMems).CalculateSet(set.Expression, filtMems);
        }

        private MdxResolver<TMember, TKey> CreateEmptyMdxResolver()
        {
            return CreateMdxResolver(Array.Empty<string>(), Array.Empty<TMember>());
        }

        /// <summary>
        /// Works out the filter aggregates again from the current filter selections; with several
        /// members and no multi-filter support this registers another aggregate calculation.
        /// </summary>
        private MdxResolver<TMember, TKey> CreateCurrentMdxResolver(out TMember[] filtMems)
        {
            string[] filts = GetFilterDimensionality();
            var (_, aggregatedFilters) = GetFilterSelectionsAndAggregates();
            filtMems = aggregatedFilters;
            return CreateMdxResolver(filts, filtMems);
        }

        /// <summary>
        /// Every resolver gets no cell dimensionality and a requirements reader that needs no cell
        /// context.
        /// </summary>
        private MdxResolver<TMember, TKey> CreateMdxResolver(string[] filts, TMember[] filtMems)
        {
            string[][] noDimensionality = Array.Empty<string[]>();
            return new MdxResolver<TMember, TKey>(new CalculationWithNoCellContextRequirementsReader<TMember, TKey>(this, filtMems), filts, noDimensionality, null);
        }

        /// <summary>
        /// Reports the unique names of client calculations that did not come from session members,
        /// with the other two lists empty.
        /// </summary>
        private void CalculationsCreated()
        {
            var sessions = SessionCalculations.Values.OfType<SessionMember>().Select(sm => sm.GetCubelessCalculatedUniqueName()).ToHashSet();
            var others = Calculations.Values.Select(x => x.UniqueName).ToHashSet();
            others.ExceptWith(sessions);
            var args = new CalculationsCreatedEventArgs(others, Enumerable.Empty<string>(), Enumerable.Empty<string>());
            CalculationsCreated(args);
        }

        protected abstract void CalculationsCreated(CalculationsCreatedEventArgs e);

        internal Func<ISerialisableObject, XmlReader, object> GetUnknownElementReader()
        {
            return ServiceProvider.Current.GetInstance<Func<ISerialisableObject, XmlReader, object>>();
        }

        /// <summary>
        /// Indicates whether the default member is the token for the "no selection" member, for a member that isn't a no selection member
        /// </summary>
        public virtual bool IsNoSelection(TKey key)
        {
            return false;
        }
        /// <summary>
        /// Obtain the token for the "no selection" member
        /// </summary>
        public virtual TMember NoSelectionMember
        {
            get { return default; }
        }

        #region Exclusions
        /// <summary>
        /// Exclusion specs per axis, rebuilt by BuildExcludedTupleSpecs; null means none.
        /// </summary>
        private Dictionary<Axes, List<ExcludedTupleSpec>> _excludedTupleSpecsByAxis;

        private static readonly ExcludedTupleSpec[] _emptyExcludedSpecs = new ExcludedTupleSpec[0];

        /// <summary>
        /// One exclusion: the positions of its dimensions in the axis tuple, and for each position
        /// the set of keys to exclude.
        /// </summary>
        internal class ExcludedTupleSpec
        {
            internal int[] AxisPositions;
            internal HashSet<TKey>[] KeysByPosition;
        }

        /// <summary>
        /// Returns the shared empty array when there are no specs for the axis.
        /// </summary>
        internal IReadOnlyList<ExcludedTupleSpec> GetExcludedTupleSpecsForAxis(Axes axisId)
        {
            if (_excludedTupleSpecsByAxis == null)
                return _emptyExcludedSpecs;
            if (_excludedTupleSpecsByAxis.TryGetValue(axisId, out var list))
                return list;
            return _emptyExcludedSpecs;
        }

        /// <summary>
        /// Turns the report's excluded tuples into per-axis specs: each must fit on one used axis
        /// and give at least one key per dimension, or it is skipped. Single-position specs on the
        /// same position are merged, and each axis's list is sorted by span.
        /// </summary>
        internal void BuildExcludedTupleSpecs()
        {
            _excludedTupleSpecsByAxis = null;

            if (Report.ExcludedTuples == null || Report.ExcludedTuples.Count == 0)
                return;

            var byAxis = new Dictionary<Axes, List<ExcludedTupleSpec>>();

            foreach (var excluded in Report.ExcludedTuples)
            {
                // Null entries and entries with no selections are skipped.
                if (excluded == null || excluded.Selections.Count == 0)
                    continue;

                if (!TryMatchExclusionToAxis(excluded, out var axisId, out var axisPositions))
                    continue;

                // If any dimension resolves to no keys the whole exclusion is dropped, not kept
                // partially.
                var keysByPosition = new HashSet<TKey>[excluded.Selections.Count];
                bool valid = true;

                for (int i = 0; i < excluded.Selections.Count; i++)
                {
                    var dimUn = excluded.Dimensionality[i];
                    var keys = ResolveExclusionSelectionKeys(dimUn, excluded.Selections[i]);
                    if (keys == null || keys.Count == 0)
                    {
                        valid = false;
                        break;
                    }
                    keysByPosition[i] = keys;
                }

                if (!valid)
                    continue;

                if (!byAxis.TryGetValue(axisId, out var list))
                {
                    list = new List<ExcludedTupleSpec>();
                    byAxis[axisId] = list;
                }

                // Try to merge this exclusion with an existing one on the same axis
                // that has an identical set of axis positions. This avoids creating
                // separate TupleSelection entries where a single MemberSet would suffice.
                if (axisPositions.Length == 1)
                {
                    // Merging adds the keys into the first spec, so excluding member A and then
                    // member B at position 0 gives one spec with both keys.
                    var existing = list.Find(s => s.AxisPositions.Length == 1 && s.AxisPositions[0] == axisPositions[0]);
                    if (existing != null)
                    {
                        existing.KeysByPosition[0].UnionWith(keysByPosition[0]);
                        continue;
                    }
                }

                list.Add(new ExcludedTupleSpec
                {
                    AxisPositions = axisPositions,
                    KeysByPosition = keysByPosition
                });
            }

            // Sort specs by span size (fewest axis positions first) so that if
            // the cartesian product is too large, we can fall back gracefully.
            if (byAxis.Count > 0)
            {
                foreach (var list in byAxis.Values)
                {
                    // List.Sort is not stable, so specs with the same span may change their
                    // relative order.
                    list.Sort((x, y) => x.AxisPositions.Length.CompareTo(y.AxisPositions.Length));
                }

                _excludedTupleSpecsByAxis = byAxis;
            }
        }

        /// <summary>
        /// Resolves an excluded tuple's dimension unique names to a single axis by checking
        /// each used axis's dimensionality for each of the excluded dimensions.
        /// Also returns the 0-based positions of the excluded dimensions within the axis tuple.
        /// </summary>
        private bool TryMatchExclusionToAxis(ReportDefinition.Tuple excluded, out Axes axisId, out int[] axisPositions)
        {
            // Matches the first used axis that contains every excluded dimension, comparing names
            // case-insensitively; the positions keep the exclusion's order, not the axis order.
            axisId = Axes.Unused;
            axisPositions = null;

            if (excluded.Dimensionality == null || excluded.Dimensionality.Length == 0)
                return false;

            if (ReportConvertor == null)
                return false;

            foreach (var ax in ReportConvertor.Axes)
            {
                if (!ax.IsUsed)
                    continue;

                var dims = ax.Dimensionality.ToArray();

                // An axis with fewer dimensions than the exclusion cannot hold it.
                if (excluded.Dimensionality.Length > dims.Length)
                    continue;

                // Find each excluded dimension's position in the axis dimensionality.
                var positions = new int[excluded.Dimensionality.Length];
                bool allFound = true;

                for (int d = 0; d < excluded.Dimensionality.Length; d++)
                {
                    string targetDim = excluded.Dimensionality[d];
                    int found = -1;
                    for (int p = 0; p < dims.Length; p++)
                    {
                        if (UniqueNameComparer.Equals(dims[p], targetDim))
                        {
                            found = p;
                            break;
                        }
                    }
                    if (found < 0)
                    {
                        allFound = false;
                        break;
                    }
                    positions[d] = found;
                }

                if (allFound)
                {
                    axisId = ax.Axis.ID;
                    axisPositions = positions;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null item gives an empty set; custom items add the keys of all their members, any
        /// other item the key of its own unique name.
        /// </summary>
        private HashSet<TKey> ResolveExclusionSelectionKeys(string dimUn, SelectionItem item)
        {
            var keys = new HashSet<TKey>(KeyEqualityComparer);

            if (item == null)
                return keys;

            if (item is CustomSelectionItem cs)
            {
                foreach (var un in cs.GetMembers())
                    AddKeyFromUserUniqueName(un, keys);
                return keys;
            }

            AddKeyFromUserUniqueName(item.UniqueName, keys);
            return keys;
        }

        /// <summary>
        /// Resolves a user member name and adds its key; empty names, null members and names
        /// raising MetadataException are skipped.
        /// </summary>
        private void AddKeyFromUserUniqueName(string un, HashSet<TKey> keys)
        {
            if (string.IsNullOrEmpty(un))
                return;

            try
            {
                var mem = GetMemberInfoFromUserUniqueName(un).Item2;
                if (!IsNull(mem))
                    keys.Add(mem.Key);
            }
            catch (MetadataException)
            {
                // Ignore unresolved members in exclusion filters
            }
        }
        #endregion
    }
}
