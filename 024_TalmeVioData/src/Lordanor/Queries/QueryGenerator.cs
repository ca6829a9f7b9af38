/*
 * Builds Lordanor query objects from a report definition, or from a bare connection: either a
 * ModelQuery with slicer, column, row and extra positional axes, or a DimensionQuery for one
 * hierarchy. CreateModelQuery is the main path. It stores the new query in _query and fills each
 * axis from per-dimension member sets, or from one tuple array or tuple set selection. Each member
 * selection becomes Element, Level, Subset, Filter or set-combinator nodes, and drilled members
 * are appended to _query.DrillMembers. SetupDefaults then places every visible cube dimension that
 * no axis uses yet. Member text is resolved to names, keys or tags through the accessor's
 * hierarchy member lookups, and the helpers that add drill members write to _query, so
 * CreateModelQuery must have assigned it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data.Alias;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Mdx;
using CalcMember = TalmeVio.Data.ReportDefinition.CalculatedMember;

using Dim = TalmeVio.Data.ReportDefinition.Dimension;

namespace TalmeVio.Data.Lordanor.Queries
{
    internal class QueryGenerator
    {
        /// <summary>
        /// Source of all metadata the generator reads: hierarchy, level and member properties,
        /// member lookups, aliases, tag resolution and effective dates.
        /// </summary>
        readonly LordanorDataAccessor _accessor;
        /// <summary>
        /// Null when the connection constructor is used. CreateModelQuery, GetDefaultMember,
        /// TryGetUniqueName and SetupDrillMembers dereference it directly, so those paths need the
        /// report constructor.
        /// </summary>
        readonly Report _rep;
        readonly Connection _conn;
        /// <summary>
        /// Set once in Init. When true, a member unique name in key form with an integer key
        /// becomes an Element with Key set, instead of being looked up and sent by name.
        /// </summary>
        bool _useDimKeysInQuery;
        /// <summary>
        /// Gates only the EffectiveDate stamped on dimension specs; the member merging date is
        /// fetched whether this is set or not.
        /// </summary>
        readonly bool _useEffectiveDateForDimensions;

        /// <summary>
        /// The query under construction. Axis setup code appends drill members to it, so it must be
        /// assigned before any axis is set up.
        /// </summary>
        ModelQuery _query;

        /// <summary>
        /// Shared by both public constructors. It sets only the accessor and the date flag; each
        /// caller then sets its report or connection and calls Init.
        /// </summary>
        private QueryGenerator(LordanorDataAccessor accessor, bool useEffectiveDateForDimensions)
        {
            _accessor = accessor;
            _useEffectiveDateForDimensions = useEffectiveDateForDimensions;
        }

        /// <summary>
        /// The connection is taken from the report. Init runs after _rep is assigned because
        /// ActiveVariables reads the report's variables first.
        /// </summary>
        public QueryGenerator(LordanorDataAccessor accessor, Report rep, bool useEffectiveDate)
            :this(accessor, useEffectiveDate)
        {
            _rep = rep;
            _conn = rep.Connection;
            Init();
        }

        /// <summary>
        /// No report is kept here, so ActiveVariables and GetEffectiveDate fall back to the
        /// connection.
        /// </summary>
        public QueryGenerator(LordanorDataAccessor accessor, Connection conn, bool useEffectiveDate)
            :this(accessor, useEffectiveDate)
        {
            _conn = conn;
            Init();
        }

        /// <summary>
        /// Finds the variable named UseKeysInQueries. A bool variable is used as is and a string
        /// variable is parsed with SchemaStringToBool; a missing variable or any other variable
        /// type leaves key usage off.
        /// </summary>
        private void Init()
        {
            IVariable variable = ActiveVariables.FirstOrDefault(v => v.Name == "UseKeysInQueries")?.Value;
            _useDimKeysInQuery = variable is IVariable<bool> boolVariable && boolVariable.Value || variable is IVariable<string> stringVariable && Data.Access.AccessorBase.SchemaStringToBool(stringVariable.Value);
        }

        /// <summary>
        /// Report variables take precedence; the connection's variables are used only when no
        /// report was given.
        /// </summary>
        private IEnumerable<Variable> ActiveVariables => _rep?.ActiveVariables ?? _conn.ActiveVariables;

        /// <summary>
        /// Null when effective dates are disabled for dimensions, which leaves every
        /// DimensionSetSpec and DimensionQuery built here without a date.
        /// </summary>
        private DateTime? EffectiveDate
        {
            get
            {
                if (!_useEffectiveDateForDimensions) return null;
                return GetEffectiveDate();
            }
        }

        /// <summary>
        /// Unlike EffectiveDate, this ignores _useEffectiveDateForDimensions and always asks the
        /// accessor.
        /// </summary>
        private DateTime? MemberMergingEffectiveDate => GetEffectiveDate();

        /// <summary>
        /// The report overload is preferred whenever a report exists; otherwise the accessor is
        /// asked with the connection.
        /// </summary>
        private DateTime? GetEffectiveDate()
        {
            if (_rep is not null)
                return _accessor.GetEffectiveDate(_rep);
            return _accessor.GetEffectiveDate(_conn);
        }

        /// <summary>
        /// Splits a hierarchy unique name into the dimension part (first) and the hierarchy part
        /// (second). The hierarchy comes back null for the default hierarchy, so the query names
        /// only the dimension. A name that cannot be parsed throws. With tags enabled, a non-empty
        /// dimension resolved by the accessor replaces the parsed one.
        /// </summary>
        private (string Dimension, string Hierarchy) GetQueryDimensionAndHierarchy(string hierarchy)
        {
            bool isDefaultHierarchy = LordanorDataAccessor.IsDefaultHierarchy(hierarchy);
            if (!MdxParser.TryParseUniqueNameParts(hierarchy, out var parts, true)) throw new InvalidOperationException("Invalid unique name " + hierarchy);
            string dim = parts[0];
            string hier = isDefaultHierarchy ? null : parts[1];

            if (_accessor.UseTags)
            {
                var resolved = _accessor.ResolveDimension(_conn, hierarchy);
                if (!string.IsNullOrEmpty(resolved))
                    dim = resolved;
            }

            return (dim, hier);
        }

        /// <summary>
        /// A GUID guarantees a distinct name per query; its hyphens are replaced with underscores
        /// so the name keeps to letters, digits and underscores.
        /// </summary>
        private static string GetNewQueryName() => "XL3Qry_" + Guid.NewGuid().ToString().Replace('-', '_');

        /// <summary>
        /// Common base for every dimension query: a fresh name, the optional effective date and the
        /// resolved dimension and hierarchy, with no selections or attributes yet.
        /// </summary>
        private DimensionQuery CreateDimensionQuery(string hierarchy)
        {
            var q = new DimensionQuery
            {
                Name = GetNewQueryName(),
                EffectiveDate = EffectiveDate
            };

            var (dim, hier) = GetQueryDimensionAndHierarchy(hierarchy);
            q.Dimension = dim;
            q.Hierarchy = hier;

            return q;
        }

        /// <summary>
        /// Selects one named member with the given relationship. It also requests every member
        /// property of the hierarchy at all levels as attributes, using the PROPERTY_NAME column of
        /// the accessor's property rows.
        /// </summary>
        public DimensionQuery CreateDimensionQuery(string hierarchy, string memberName, RelationshipTypes relType)
        {
            var q = CreateDimensionQuery(hierarchy);
            q.QuerySpec.Add(new Element { Name = memberName, Relationship = relType });

            var mps = _accessor.GetMemberPropertiesByHierarchyForAllLevels(_conn, hierarchy, false, false);
            q.Attributes.AddRange(GetAttributes(mps.Select(pn => pn["PROPERTY_NAME"])));

            return q;
        }

        /// <summary>
        /// Same base as the member query, but it selects by tag and requests no attributes.
        /// </summary>
        public DimensionQuery CreateDimensionTagQuery(string hierarchy, string tagName, RelationshipTypes relType)
        {
            var q = CreateDimensionQuery(hierarchy);
            q.QuerySpec.Add(new Element { Tag = tagName, Relationship = relType });

            return q;
        }

        /// <summary>
        /// Builds the spec from the report dimension's sets and functions. When that spec is empty,
        /// it falls back to the default selection as if the dimension were on Columns, so a
        /// non-measure dimension gets its default member with children.
        /// </summary>
        public DimensionQuery CreateDimensionQuery(Dim hierarchy)
        {
            var q = CreateDimensionQuery(hierarchy.UniqueName);
            q.QuerySpec = GetHierarchicalSpec(hierarchy);
            q.Attributes.AddRange(GetAttributes(hierarchy.MemberProperties));

            if (q.QuerySpec.Count == 0)
            {
                AddDefaultSelections(q.QuerySpec, hierarchy, Axes.Columns);
            }

            return q;
        }

        /// <summary>
        /// Session calculations reach the query through the report, which GetCommandText converts
        /// when it includes them, so useSessionCalculations is taken as given.
        /// </summary>
        internal ModelQuery CreateModelQuery(bool checkforEmptyRows = true, bool useSessionCalculations = true)
        {
            // Model comes from the connection's cube. The options set in the next three blocks are
            // applied before the override check, so they survive a full MDX override.
            _query = new ModelQuery
            {
                Name = GetNewQueryName(),
                Model = _conn.Cube.Value
            };

            // Member merging is applied only when the server advertises the capability and the
            // report picks a mode other than None. Convert maps only ByName, so any other mode
            // sets MemberMergingMode to null.
            if (_accessor.GetConnectionSupportsProp(_conn, "CALROTIA_LORDANOR_MEMBER_MERGING")
                && _rep.MemberMergingMode != ReportDefinition.MemberMergingModes.None)
            {
                _query.MemberMergingMode = Convert(_rep.MemberMergingMode);
                _query.MemberMergingEffectiveDate = MemberMergingEffectiveDate;
            }

            if (_accessor.GetConnectionSupportsProp(_conn, "CALROTIA_LORDANOR_SERVERQUERYMODE"))
            {
                _query.QueryMode = _rep.ServerQueryMode;
            }

            // UPDATEABLE is requested only when the report asks for it and the connection reports
            // support; otherwise the cell property is left off.
            if (_rep.CellProperties.Contains("UPDATEABLE")
                && _accessor.GetConnectionSupportsProp(_conn, "UPDATEABLE"))
            {
                _query.CellProperties.Add("UPDATEABLE");
            }

            if (!_rep.MdxOverride.IsNullOrEmpty())
            {
                // this is just an override for the whole query, so we can short circuit all further setup
                _query.XmlOverride = _rep.MdxOverride;
                // Returning here also skips SetupDefaults and drill members, so the override text
                // alone defines the query.
                return _query;
            }

            // Slicers go through SetupAxis directly, so they get no NonEmpty flag and no axis
            // override check, unlike columns and rows.
            SetupAxis(_query.Slicers, _rep.Axes[Axes.Filters]);
            SetupQueryAxis(_query.Columns, _rep.Axes[Axes.Columns]);
            SetupQueryAxis(_query.Rows, _rep.Axes[Axes.Rows]);

            // Extra axes each get their server position as Index. Axes without selections are
            // still added as empty specs, so that gaps below the last defined axis keep their
            // positions.
            var queryAxes = new List<QueryAxisSpec>();
            // Holds the Index of the most recent axis with selections, in Axis.QueryAxes order. It
            // stays -1 when none has any, and then every extra axis is removed. Example: extra
            // axes visited as 2, 3, 4 with selections only on 3 keep 2 (empty) and 3, and drop 4.
            int lastAxisDefined = -1;
            foreach (Axes axis in Axis.QueryAxes)
            {
                if (axis == Axes.Columns || axis == Axes.Rows)
                {
                    // Already done
                    continue;
                }

                Axis reportAxis = _rep.Axes[axis];
                QueryAxisSpec queryAxis = new QueryAxisSpec { Index = Axis.GetAxisPosition(axis) };
                if (AxisHasSelections(reportAxis))
                {
                    SetupQueryAxis(queryAxis, reportAxis);
                    lastAxisDefined = queryAxis.Index;
                }
                queryAxes.Add(queryAxis);
            }

            // Remove axes higher than the last defined axis because Lordanor does not support empty axis in the middle.
            queryAxes.RemoveAll(spec => spec.Index > lastAxisDefined);

            // Appended only after trimming, so _query.Axes never ends with an empty axis.
            _query.Axes.AddRange(queryAxes);

            // Runs last because it needs every axis filled to know which dimensions are already
            // placed.
            SetupDefaults(checkforEmptyRows);

            return _query;
        }

        /// <summary>
        /// Only ByName has a Lordanor counterpart; any other mode maps to null.
        /// </summary>
        private MemberMergingModes? Convert(ReportDefinition.MemberMergingModes memberMergingMode)
        {
            return memberMergingMode switch
            {
                ReportDefinition.MemberMergingModes.ByName => MemberMergingModes.ByName,
                _ => null
            };
        }

        /// <summary>
        /// An override object counts as a selection even if its text is empty.
        /// </summary>
        private bool AxisHasSelections(Axis axis)
        {
            return axis.Dimensions.Count > 0 || axis.MemberSets.Count > 0 || axis.MdxOverride != null;
        }

        /// <summary>
        /// A non-empty axis override is rejected. An override whose value is empty leaves the axis
        /// untouched: no NonEmpty flag and no dimensions.
        /// </summary>
        private void SetupQueryAxis(QueryAxisSpec queryAxis, Axis reportAxis)
        {
            if (reportAxis.MdxOverride != null)
            {
                if (!reportAxis.MdxOverride.Value.IsNullOrEmpty())
                {
                    throw new NotSupportedException("Custom Axis XML is not supported");
                }
            }
            else
            {
                queryAxis.NonEmpty = reportAxis.NonEmpty;
                SetupAxis(queryAxis, reportAxis);
            }
        }

        /// <summary>
        /// The report axis either carries per-dimension selections, or one axis-wide tuple
        /// selection handled separately.
        /// </summary>
        private void SetupAxis(AxisSpec queryAxis, Axis reportAxis)
        {
            if (reportAxis.UsingDimensionSelections)
            {
                SetupAxisFromDimensions(queryAxis, reportAxis);
            }
            else
            {
                SetupAxisFromAxisSelections(queryAxis, reportAxis);
            }
        }

        /// <summary>
        /// Produces one DimensionSetSpec per visible report dimension, in report order, with
        /// selections, attributes and default fallback. Drill members are added for every axis
        /// except filters.
        /// </summary>
        private void SetupAxisFromDimensions(AxisSpec queryAxis, Axis reportAxis)
        {
            //Should we drill the selected members?
            bool drillAfter = reportAxis.ID != Axes.Filters;

            foreach (Dim repDim in reportAxis.Dimensions)
            {
                // Hierarchies hidden by model view info are left out entirely, including their
                // drill members.
                if (!WriteHierarchy(repDim.UniqueName))
                    continue;

                var (dim, hier) = GetQueryDimensionAndHierarchy(repDim.UniqueName);

                DimensionSetSpec dQuerySpec = new DimensionSetSpec
                {
                    Dimension = dim,
                    Hierarchy = hier,
                    EffectiveDate = EffectiveDate
                };

                var hs = GetHierarchicalSpec(repDim);
                dQuerySpec.QuerySpec = hs;

                // Dimension-level member properties are the default attribute source.
                var axisMemberProperties = repDim.MemberProperties;
                // Are we applying axis level MPs and not dimension level MPs?
                if (_rep is TupleQuery<int> q
                    && !q.OriginalQuery.Axes[reportAxis.ID].UsingDimensionSelections
                    && reportAxis.MemberProperties.Any())
                {
                    // For a TupleQuery whose original axis used axis-wide selections, the axis
                    // property list replaces the dimension's, but only when it is non-empty.
                    axisMemberProperties = reportAxis.MemberProperties;
                }

                // Union drops entries that Attribute equality treats as repeats, so a property
                // requested both directly and by an alias is sent once.
                var attributes = GetAttributes(axisMemberProperties) // Add MPs...
                    .Union(GetAttributesForAliases(repDim.UniqueName)); // AND add Alias attributes
                dQuerySpec.Attributes.AddRange(attributes);

                // A dimension with no selections still needs a member, so it gets the default
                // selection for this axis.
                if (dQuerySpec.QuerySpec.Count == 0)
                {
                    AddDefaultSelections(dQuerySpec.QuerySpec, repDim, reportAxis.ID);
                }

                queryAxis.Dimensions.Add(dQuerySpec);

                // Filter axes never drill, so slicer members stay as selected.
                if (drillAfter)
                {
                    SetupDrillMembers(repDim);
                }
            }
        }

        /// <summary>
        /// Filter axes and measures get only the bare default member; other dimensions get the
        /// member with its children. If the report's chosen default member differs from the
        /// hierarchy's DEFAULT_MEMBER, the selection also drops to the bare member, so a non-first
        /// default member is queried alone rather than expanded.
        /// </summary>
        private void AddDefaultSelections(HierarchicalSpec hierSpec, Dim repDim, Axes axis)
        {
            // Select the default
            MemberSelectionType selType = (axis == Axes.Filters || repDim.DimensionType == DimensionTypes.Measures)
                ? MemberSelectionType.None
                : MemberSelectionType.SelfAndChildren;
            string defMem = GetDefaultMember(repDim.UniqueName);
            if (defMem != _accessor.GetHierProp(_conn, repDim.UniqueName, "DEFAULT_MEMBER"))
            {
                // Setup some default selections for dimensions with no selections defined.
                // This query will break as soon As the default member isn't the first member of the dimension.
                // We need to explicitly specify the member here.
                selType = MemberSelectionType.None;
            }

            hierSpec.Add(CreateElement(repDim.UniqueName, defMem, selType));
        }

        /// <summary>
        /// Uses the report's connection and its DefaultMemberType (null when unset), so this needs
        /// a report even when the generator holds a connection.
        /// </summary>
        private string GetDefaultMember(string hierarchy)
        {
            return _accessor.GetDefaultMember(_rep.Connection, hierarchy, _rep.DefaultMemberType?.Value);
        }

        /// <summary>
        /// Only the property names are used; any level information on the member property is
        /// dropped here.
        /// </summary>
        private IEnumerable<Attribute> GetAttributes(IEnumerable<MemberProperty> properties)
        {
            return GetAttributes(properties.Select(mp => mp.Name));
        }

        /// <summary>
        /// Collects property names that member aliases need, but only for a by-level alias on the
        /// members schema. A direct alias property for the hierarchy and any generator's required
        /// properties are both included. Any other alias setup yields no attributes.
        /// </summary>
        private IEnumerable<Attribute> GetAttributesForAliases(string hierarchy)
        {
            if (_accessor.Aliases.TryGetAliases(_conn, Data.Access.Schemas.Members, out var schemaAlias))
            {
                if (schemaAlias is SchemaAliasByLevel aliasesByLevel)
                {
                    IEnumerable<string> attrNames = Enumerable.Empty<string>();

                    // First, if simple alias, then add to properties requested
                    if (aliasesByLevel.HierarchyAliasProperties.TryGetValue(hierarchy, out var requiredProperty))
                    {
                        attrNames = attrNames.ConcatOne(requiredProperty);
                    }
                    // Second, if set as a generator, then look to the generator for extra properties
                    if (aliasesByLevel.HierarchyAliasGenerators.TryGetValue(hierarchy, out var generator))
                    {
                        attrNames = attrNames.Concat(generator.GetRequiredProperties());
                    }

                    return GetAttributes(attrNames);
                }
            }
            return Enumerable.Empty<Attribute>();
        }

        /// <summary>
        /// Lazily converts each MDX property name to its Lordanor name. The Attribute keeps both,
        /// and nothing is converted until the sequence is enumerated, for example by AddRange.
        /// </summary>
        private IEnumerable<Attribute> GetAttributes(IEnumerable<string> properties)
        {
            foreach (string mpAttr in properties)
            {
                string lordanorName = _accessor.ConvertMdxPropertyNameToLordanor(mpAttr);
                yield return new Attribute(lordanorName, mpAttr);
            }
        }

        /// <summary>
        /// Drill-and-replace selections take precedence and ignore member sets and set functions.
        /// Otherwise each member set becomes a Union of its selections wrapped by its own set
        /// functions. The sets are then combined by their combination modes, and dimension-level
        /// set functions wrap the result.
        /// </summary>
        private HierarchicalSpec GetHierarchicalSpec(Dim repDim)
        {
            HierarchicalSpec hierSpec;

            // Drill and Replace uses this construct, so we can reuse this to build the query
            if (repDim.DrillAndReplaceMembers?.MemberSelections?.Count > 0)
            {
                hierSpec = new Union();
                SetupQuerySpec(repDim.UniqueName, repDim.DrillAndReplaceMembers, hierSpec);
                return hierSpec;
            }

            // First we need to work out what to do with the sets
            hierSpec = GetCombinedSets(repDim.MemberSets, set =>
            {
                // Individual sets are combined with a Union if there are multiple member selection
                HierarchicalSpec hierSet = new Union();
                SetupQuerySpec(repDim.UniqueName, set, hierSet);

                // Add Searches etc, for individual sets
                hierSet = ApplySets(repDim.UniqueName, set.SetFunctions, hierSet);

                return hierSet;
            });

            hierSpec = ApplySets(repDim.UniqueName, repDim.SetFunctions, hierSpec);

            return hierSpec;
        }

        /// <summary>
        /// Zero sets give an empty spec, and one set gives its generated spec with its mode unused.
        /// For more, the combinators nest to the right. Example: A (Union), B (Exclude), C gives
        /// Union(A, Exclude(B, C)). The last set's own mode is never read.
        /// </summary>
        private HierarchicalSpec GetCombinedSets<T>(IList<T> combinators, Func<T, HierarchicalSpec> generator)
            where T : ISetCombinator
        {
            if (combinators.Count == 0)
                return new HierarchicalSpec();

            if (combinators.Count == 1)
                return generator(combinators[0]);

            HierarchicalSpec first = null;
            HierarchicalSpec parent = null;
            for (var i = 0; i < combinators.Count; i++)
            {
                var combinator = combinators[i];
                var currentSet = generator(combinator);

                var isLast = i == combinators.Count - 1;
                if (!isLast)
                {
                    var setCombinator = GetSetCombinator(combinator.CombinationMode);
                    if (i == 0)
                    {
                        first = parent = setCombinator;
                    }
                    else
                    {
                        parent.Add(setCombinator);
                        parent = setCombinator;
                    }
                }

                parent.Add(currentSet);
            }

            return first;
        }

        /// <summary>
        /// Union and UnionAll both become a Union node; any mode without a case throws.
        /// </summary>
        private HierarchicalSpec GetSetCombinator(SetFunctionCombinationModes mode)
        {
            switch (mode)
            {
                case SetFunctionCombinationModes.Union:
                case SetFunctionCombinationModes.UnionAll:
                    return new Union();
                case SetFunctionCombinationModes.Intersection:
                    return new Intersect();
                case SetFunctionCombinationModes.Exclude:
                    return new Exclude();
                default:
                    throw new ArgumentException("Invalid RankOrFilterCombinationModes");
            }
        }

        /// <summary>
        /// Zero functions leave the spec unchanged and one is applied; more than one throws.
        /// </summary>
        private HierarchicalSpec ApplySets(string hierarchy, SetFunctionCollection funcs, HierarchicalSpec setHierSpec)
        {
            if (funcs.Count == 0)
                return setHierSpec;

            if (funcs.Count == 1)
                return ApplySet(hierarchy, funcs[0], setHierSpec);

            throw new NotImplementedException();
        }

        /// <summary>
        /// Only Search is handled. It becomes a Filter on the converted property, with an operator
        /// and a value from the search type, placed around the set. When a level bound is given,
        /// the set is first intersected with a Union of one-based levels.
        /// </summary>
        private HierarchicalSpec ApplySet(string hierarchy, SetFunction func, HierarchicalSpec setHierSpec)
        {
            HierarchicalSpec specObj;
            if (func is Search setFunc)
            {
                var setFilter = new Filter
                {
                    Property = _accessor.ConvertMdxPropertyNameToLordanor(setFunc.Property),
                    Relationship = Convert(setFunc.SearchStringType),
                    Value = ConvertSearch(setFunc.Text.Value, setFunc.SearchStringType)
                };

                HierarchicalSpec newHierSpec = setHierSpec;

                if (!setFunc.MinimumLevel.IsNullOrEmpty() || !setFunc.MaximumLevel.IsNullOrEmpty())
                {
                    // The Intersect keeps only set members that also fall on one of the listed
                    // levels.
                    Intersect newHier = new Intersect();

                    Union searchSpec = new Union();
                    searchSpec.Add(newHierSpec);
                    newHier.Add(searchSpec);

                    Union levels = new Union();
                    // LEVEL_NUMBER is zero-based and the server level is one-based, hence the +1
                    // below. With no maximum, the range runs to the deepest level. Example:
                    // minimum level number 1 and CALROTIA_LEVEL_COUNT 4 give minLevel 1 and maxLevel 3, so
                    // levels 2, 3 and 4 are selected.
                    int minLevel = setFunc.MinimumLevel.IsNullOrEmpty() ? 0 : int.Parse(_accessor.GetLevelProp(_conn, setFunc.MinimumLevel, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
                    int maxLevel = setFunc.MaximumLevel.IsNullOrEmpty() ? int.Parse(_accessor.GetHierProp(_conn, hierarchy, "CALROTIA_LEVEL_COUNT"), CultureInfo.InvariantCulture) - 1 : int.Parse(_accessor.GetLevelProp(_conn, setFunc.MaximumLevel, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
                    // If minLevel exceeds maxLevel the loop adds nothing, and the levels Union
                    // stays empty.
                    for (int i = minLevel; i <= maxLevel; i++)
                    {
                        levels.Add(new Level { Number = i + 1, Relationship = RelationshipTypes.Self });
                    }

                    newHier.Add(levels);

                    newHierSpec = newHier;
                }

                // Applying the search filter to a specific level
                setFilter.Add(newHierSpec);
                specObj = setFilter;
            }
            else
            {
                // Any set function other than Search throws with its type name.
                throw new NotImplementedException("Can not execute function " + func.GetType().FullName);
            }

            // Functions nested under this one are applied to the filter, wrapping it further, with
            // the same zero, one or throw rule.
            specObj = ApplySets(hierarchy, func.SetFunctions, specObj);
            return specObj;
        }

        private void SetupQuerySpec(string hierarchy, MemberSet repSet, HierarchicalSpec hierSpec)
        {
            SetupQuerySpec(hierarchy, repSet.MemberSelections, hierSpec);
        }

        /// <summary>
        /// Dispatches on each selection's item type, and the order of the checks matters: specific
        /// types are matched before the generic unique-name fallback at the end. Each match adds to
        /// hierSpec and moves on to the next selection.
        /// </summary>
        private void SetupQuerySpec(string hierarchy, MemberSelectionCollection repSelections, HierarchicalSpec hierSpec)
        {
            foreach (MemberSelection repSel in repSelections)
            {
                if (repSel.Item is ReportDefinition.Level level)
                {
                    // LEVEL_NUMBER is zero-based while Level.Number is one-based. Example:
                    // LEVEL_NUMBER "2" gives Level 3 with Self relationship.
                    int levNum = int.Parse(_accessor.GetLevelProp(_conn, level.UniqueName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
                    hierSpec.Add(new Level { Number = levNum + 1, Relationship = RelationshipTypes.Self });
                    continue;
                }

                if (repSel.Item is NamedSet ns)
                {
                    hierSpec.Add(new Subset { Name = ns.UniqueName });
                    continue;
                }

                if (repSel.Item is ReportDefinition.HierarchyMembers)
                {
                    // The whole hierarchy is expressed as every member ("*") with Descendants.
                    hierSpec.Add(new Element { Name = "*", Relationship = RelationshipTypes.Descendants });
                    continue;
                }

                if (repSel.Item is DefaultMember)
                {
                    string name = GetDefaultMember(hierarchy);
                    hierSpec.Add(CreateElement(hierarchy, name, repSel));
                    continue;
                }

                // An empty custom list becomes "*" when the report uses default members for empty
                // selections. Caption tags go in as tag elements, and other items are resolved
                // with TryGetUniqueName. Items that cannot be resolved are dropped, unless that
                // lookup throws for invalid members.
                if (repSel.Item is CustomSelectionItem csel)
                {
                    var hierMems = _accessor.GetHierarchyMembers(_conn, hierarchy);
                    var items = csel.GetMembers();
                    if (items.Count == 0 && _rep.UseDefaultMemberForEmptySelections)
                    {
                        items.Add("*");
                    }

                    foreach (var item in items)
                    {
                        if (LordanorDataAccessor.IsCaptionTag(item))
                        {
                            hierSpec.Add(CreateTagElement(item, repSel));
                        }
                        else if (TryGetUniqueName(hierarchy, item, hierMems, out var un))
                        {
                            hierSpec.Add(CreateElement(hierarchy, un, repSel));
                        }
                    }

                    continue;
                }

                // Calculated members add nothing to the hierarchy spec.
                if (repSel.Item is CalcMember)
                {
                    continue;
                }

                // Check members selection are handled before our more generic Tuple Member sets
                if (repSel.Item is MemberSetSelectionItem<int> msel)
                {
                    // Keys absent from the hierarchy's key lookup are skipped. Drilled keys become
                    // Over drill members on _query.
                    var hierMems = _accessor.GetHierarchyMembers(_conn, hierarchy);
                    foreach (int key in msel.Keys)
                    {
                        if (hierMems.memberLookupByKey.TryGetValue(key, out var mi))
                        {
                            var un = _accessor.GetMemberUniqueName(_conn, hierarchy, mi);
                            hierSpec.Add(CreateElement(hierarchy, un, repSel));
                        }
                    }

                    if (msel.DrilledKeys != null)
                    {
                        foreach (int drilledMemberKey in msel.DrilledKeys)
                        {
                            if (hierMems.memberLookupByKey.TryGetValue(drilledMemberKey,
                                out var mi))
                            {
                                var un = _accessor.GetMemberUniqueName(_conn, hierarchy, mi);
                                var drillMember = CreateDrillMember(hierarchy, un, false);
                                _query.DrillMembers.Add(drillMember);
                            }
                        }
                    }

                    continue;
                }

                // Otherwise, we're a generic dimension selection
                string hierUniqueName = repSel.Item.UniqueName;
                hierSpec.Add(CreateElement(hierarchy, hierUniqueName, repSel));
            }
        }

        /// <summary>
        /// Handles an axis whose only selection is a TupleArray or a
        /// TupleSetSelectionItem&lt;int&gt;; any other shape throws. Both branches create one
        /// DimensionSetSpec per hierarchy in dimNames, and the loop after them adds defaults and
        /// attributes to each.
        /// </summary>
        private void SetupAxisFromAxisSelections(AxisSpec queryAxis, Axis reportAxis)
        {
            // Should we drill the selected members?
            bool drillAfter = reportAxis.ID != Axes.Filters;
            string[] dimNames;

            if (reportAxis.MemberSets.Count == 1 && reportAxis.MemberSets[0].MemberSelections.Count == 1 &&
                reportAxis.MemberSets[0].MemberSelections[0].Item is TupleArray ta)
            {
                // Refilled below with the zero-based positions of tuples dropped because none of
                // their members resolved.
                ta.InvalidTupleIndexes.Clear();

                dimNames = _accessor.GetSetDimensionality(_conn, ta);
                var tuples = ta.Tuples.Value;

                var hierMems = dimNames.Select(d => _accessor.GetHierarchyMembers(_conn, d)).ToArray();

                // Direct join pairs the i-th element of each hierarchy spec into one tuple. Only
                // positional axes support it; a slicer AxisSpec is left as is.
                var queryPositionalAxis = queryAxis as QueryAxisSpec;
                if (queryPositionalAxis != null)
                    queryPositionalAxis.JoinType = JoinTypes.Direct;
                for (int t = 0; t < dimNames.Length; t++)
                {
                    var (dim, hier) = GetQueryDimensionAndHierarchy(dimNames[t]);

                    DimensionSetSpec dQuerySpec = new DimensionSetSpec
                    {
                        Dimension = dim,
                        Hierarchy = hier,
                        EffectiveDate = EffectiveDate
                    };

                    queryAxis.Dimensions.Add(dQuerySpec);
                }

                int primaryIndex;
                int secondaryIndex;
                Func<int, int, string> getTuple;
                // Columns orientation stores hierarchies along the first array dimension and
                // tuples along the second. Example: a [3,5] array oriented to Columns holds 5
                // tuples of 3 members, so dimNames must have 3 entries.
                if (ta.Orientation == Axes.Columns)
                {
                    primaryIndex = 1;
                    secondaryIndex = 0;
                    getTuple = (tup, hier) => tuples[hier, tup];
                }
                else
                {
                    primaryIndex = 0;
                    secondaryIndex = 1;
                    getTuple = (tup, hier) => tuples[tup, hier];
                }

                int primaryLower = tuples.GetLowerBound(primaryIndex);
                int primaryUpper = tuples.GetUpperBound(primaryIndex);
                int secondaryLower = tuples.GetLowerBound(secondaryIndex);
                int secondaryUpper = tuples.GetUpperBound(secondaryIndex);
                int secondaryLength = tuples.GetLength(secondaryIndex);

                // The per-tuple member count must equal the hierarchy count, or positions would
                // pair members with the wrong hierarchy.
                if (secondaryLength != dimNames.Length)
                {
                    throw new InvalidOperationException(string.Format("Member and Hierarchy counts do not match. Expected {0}, found {1} ({2}).",
                                        secondaryLength,
                                        dimNames.Length, dimNames.Join(", ")));
                }

                // A tuple is kept if any one member resolved. Unresolved members become the "*"
                // placeholder, so all specs stay the same length and positions stay aligned.
                for (var p = primaryLower; p <= primaryUpper; p++)
                {
                    bool outputTuple = false;

                    Element[] tupleElements = new Element[secondaryUpper - secondaryLower + 1];
                    for (int s = secondaryLower; s <= secondaryUpper; s++)
                    {
                        int setIdx = s - secondaryLower;
                        var hier = dimNames[setIdx];
                        string item = getTuple(p, s);
                        var el = CreateElementForTupleSet(hier, item, hierMems[setIdx], out bool isValid, out bool blank);
                        // A blank member on any hierarchy except the last reuses the element last
                        // added for that hierarchy, which is the member of the previously kept
                        // tuple. If there is none, the placeholder stays.
                        if (blank && s < secondaryUpper && ta.BlankHandling == TalmeVio.Data.ReportDefinition.CustomSelectionItem.BlankHandling.DefaultMember)
                        {
                            var sourceElement = GetSourceElement(setIdx);
                            if (sourceElement != null)
                            {
                                el = sourceElement;
                            }
                        }
                        tupleElements[setIdx] = el;

                        outputTuple |= isValid;
                    }

                    // Verbose here to make it clear exactly what we're doing
                    if (outputTuple)
                    {
                        AddToQuery(tupleElements);
                    }
                    else
                    {
                        // Skip this invalid tuple
                        ta.InvalidTupleIndexes.Add(p - primaryLower);
                    }
                }

                // Drilled members come from the axis, with each member's hierarchy looked up from
                // its properties.
                if (drillAfter)
                {
                    SetupDrillMembers(reportAxis);
                }
            }
            else if (reportAxis.MemberSets.Count == 1 && reportAxis.MemberSets[0].MemberSelections.Count == 1 && reportAxis.MemberSets[0].MemberSelections[0].Item is TupleSetSelectionItem<int> ts)
            {
                // Tuple sets carry member keys, so each resolved key becomes a Key element with
                // Self relationship whatever the key setting is. A key missing from the cube is
                // skipped for that hierarchy only.
                dimNames = ts.Dimensionality;
                if (queryAxis is QueryAxisSpec axes)
                    axes.JoinType = JoinTypes.Direct;

                for (int i = 0; i < dimNames.Length; i++)
                {
                    var (dim, hier) = GetQueryDimensionAndHierarchy(dimNames[i]);

                    DimensionSetSpec dQuerySpec = new DimensionSetSpec
                    {
                        Dimension = dim,
                        Hierarchy = hier,
                        EffectiveDate = EffectiveDate
                    };
                    queryAxis.Dimensions.Add(dQuerySpec);
                }
                
                var hierMems = dimNames.Select(dim => _accessor.GetHierarchyMembers(_conn, dim)).ToArray();
                foreach (int[] tupleSetTuple in ts.TupleKeys)
                {
                    for (int i = 0; i < tupleSetTuple.Length; i++)
                    {
                        // If the member doesn't exist in the cube (e.g. removed from the dimension) then this key will be missing
                        if (hierMems[i].memberLookupByKey.TryGetValue(tupleSetTuple[i], out MemberInfo mi))
                        {
                            var el = CreateElement(mi.Key, MemberSelectionType.None);
                            queryAxis.Dimensions[i].QuerySpec.Add(el);
                        }
                    }
                }

                // DrilledKeys is indexed like dimNames, so entry i holds the drilled keys of
                // hierarchy i. Unknown keys are skipped, and the rest become Over drill members.
                if (ts.DrilledKeys != null)
                {
                    // Drilled members list is in sync with dimNames (set memberkeydimensionality)
                    for (int i = 0; i < ts.DrilledKeys.Length; i++)
                    {
                        string un = dimNames[i];
                        var keys = ts.DrilledKeys[i];
                        var hiermems = hierMems[i];

                        foreach (int key in keys)
                        {
                            if (hiermems.memberLookupByKey.TryGetValue(key, out var mi))
                            {
                                var innerUniqueName = _accessor.GetMemberUniqueName(_conn, un, mi);
                                var drillMember = CreateDrillMember(un, innerUniqueName, false);
                                _query.DrillMembers.Add(drillMember);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new ArgumentException("Unknown axis selection defintion.");
            }

            // Shared tail: empty specs get default selections, from the report's dimension or one
            // the accessor initialises. Axis member properties are kept when they have no level,
            // or when their level unique name starts with this hierarchy's unique name.
            for (int i = 0; i < queryAxis.Dimensions.Count && i < dimNames.Length; i++)
            {
                var dq = queryAxis.Dimensions[i];
                var dimUn = dimNames[i];

                if (dq.QuerySpec.Count == 0)
                {
                    var hierarchy = _rep?.FindDimension(dimUn) ?? _accessor.InitDimension(_conn, dimUn);
                    AddDefaultSelections(dq.QuerySpec, hierarchy, reportAxis.ID);
                }

                var mapFilteredProperties = reportAxis.MemberProperties
                    .Where(mp => mp.LevelUniqueName == null || mp.LevelUniqueName.StartsWith(dimUn));
                var attributes = GetAttributes(mapFilteredProperties) // Add MPs...
                    .Union(GetAttributesForAliases(dimUn)); // AND add Alias attributes
                dq.Attributes.AddRange(attributes);
            }

            // Caption tags are always valid. Other items are valid only when TryGetUniqueName
            // resolves them; otherwise the hierarchy's "*" member is returned as a placeholder and
            // flagged invalid.
            Element CreateElementForTupleSet(string hierarchyName, string tupleItem, HierarchyMembers members, out bool valid, out bool isBlank)
            {
                isBlank = tupleItem.IsNullOrEmpty();
                if (LordanorDataAccessor.IsCaptionTag(tupleItem))
                {
                    valid = true;
                    return CreateTagElement(tupleItem, MemberSelectionType.None);
                }

                if (TryGetUniqueName(hierarchyName, tupleItem, members, out var uniqueName))
                {
                    valid = true;
                }
                else
                {
                    uniqueName = _accessor.FixMemberName("*", hierarchyName);
                    valid = false;
                }

                return CreateElement(hierarchyName, uniqueName, MemberSelectionType.None);
            }

            // Null when the hierarchy's spec is still empty or its last entry is not an Element.
            Element GetSourceElement(int idx)
            {
                return queryAxis.Dimensions[idx].QuerySpec.LastOrDefault() as Element;
            }

            // Element i goes to hierarchy i, so the tuple's members line up by position across the
            // specs.
            void AddToQuery(Element[] tupleElements)
            {
                for (int i = 0; i < tupleElements.Length; i++)
                {
                    queryAxis.Dimensions[i].QuerySpec.Add(tupleElements[i]);
                }
            }
        }

        /// <summary> This will attempt to get a valid unique name for any name sent, otherwise it will return <c>false</c> </summary>
        private bool TryGetUniqueName(string hierarchy, string item, HierarchyMembers hiermems, out string un)
        {
            // Every failure path leaves un null, and each return reports whether un was set.
            un = null; // Invalid until we find a valid unique name

            if (item == null)
                return false;

            if (item == "*")
            {
                un = _accessor.FixMemberName(item, hierarchy);
                return un != null;
            }

            if (LordanorDataAccessor.IsCaptionTag(item))
            {
                // Only the first key found for the tag is used; a tag with no keys, or one whose
                // key is unknown, fails.
                var keys = _accessor.GetTagKeys(_conn, hierarchy, item);
                if (keys.Count > 0 && hiermems.memberLookupByKey.TryGetValue(keys[0], out var tagmi))
                {
                    un = _accessor.GetMemberUniqueName(_conn, hierarchy, tagmi);
                }
                return un != null;
            }

            if (_accessor.IsMemberUniqueName(item))
            {
                un = item;
                return true;
            }

            // Validate uses the general member lookup, Key searches memberLookupByName and Caption
            // searches memberLookupByCaption. UniqueName accepts the item unchanged. A miss throws
            // when WarnOnInvalidMembers is set and otherwise returns false, and a mode without a
            // case also returns false.
            switch (_rep.CustomSelectionItemMemberMode)
            {
                case CustomSelectionItem.MemberModes.Validate:
                    if (hiermems.TryGetValue(item, out var mi))
                    {
                        un = _accessor.FixMemberName(mi.Name, hierarchy);
                    }
                    else if (_rep.WarnOnInvalidMembers)
                    {
                        throw new ArgumentException("Could not find member:" + item);
                    }
                    break;
                case CustomSelectionItem.MemberModes.Key:
                    if (hiermems.memberLookupByName.TryGetValue(item, out mi))
                    {
                        un = _accessor.FixMemberName(mi.Name, hierarchy);
                    }
                    else if (_rep.WarnOnInvalidMembers)
                    {
                        throw new ArgumentException("Could not find member:" + item);
                    }
                    break;
                case CustomSelectionItem.MemberModes.Caption:
                    if (hiermems.memberLookupByCaption.TryGetValue(item, out mi))
                    {
                        un = _accessor.FixMemberName(mi.Name, hierarchy);
                    }
                    else if (_rep.WarnOnInvalidMembers)
                    {
                        throw new ArgumentException("Could not find member:" + item);
                    }
                    break;

                case CustomSelectionItem.MemberModes.UniqueName:
                    un = item;
                    break;
            }

            return un != null;
        }

        /// <summary>
        /// Takes distinct drilled members under the report's drill mode. Each member's hierarchy
        /// comes from its HIERARCHY_UNIQUE_NAME property, and the drill direction comes from the
        /// axis.
        /// </summary>
        private void SetupDrillMembers(Axis axis)
        {
            foreach (var d in axis.GetDistinctDrilledMembers(_rep.DrillMode))
            {
                DrillMember dillMem = CreateDrillMember(axis, d.UniqueName);
                _query.DrillMembers.Add(dillMem);
            }
        }

        /// <summary>
        /// The dimension's own unique name is the hierarchy, and the dimension sets the drill
        /// direction.
        /// </summary>
        private void SetupDrillMembers(Dim dim)
        {
            foreach (var d in dim.GetDistinctDrilledMembers(_rep.DrillMode))
            {
                DrillMember dillMem = CreateDrillMember(dim, d.UniqueName);
                _query.DrillMembers.Add(dillMem);
            }
        }

        private DrillMember CreateDrillMember(Axis axis, string memberUniqueName)
        {
            string uniqueHier = _accessor.GetMemberProp(_conn, memberUniqueName, "HIERARCHY_UNIQUE_NAME");
            return CreateDrillMember(uniqueHier, memberUniqueName, axis.DrillHierarchyReversed);
        }

        private DrillMember CreateDrillMember(Dim dim, string memberUniqueName)
        {
            return CreateDrillMember(dim.UniqueName, memberUniqueName, dim.DrillHierarchyReversed);
        }

        /// <summary>
        /// The member name is the third unique-name part. A numeric key part is replaced with the
        /// member's name when the key is found, and kept as digits when it is not. This ignores the
        /// key setting, so drill members are always sent by name. Reversed drilling maps to Under,
        /// otherwise Over.
        /// </summary>
        private DrillMember CreateDrillMember(string hierUniqueName, string memberUniqueName, bool drillHierarchyReversed)
        {
            if (!MdxParser.TryParseUniqueNameParts(memberUniqueName, out var parts, true, out bool hasKey)) throw new InvalidOperationException("Invalid unique name " + memberUniqueName);

            var (dim, hier) = GetQueryDimensionAndHierarchy(hierUniqueName);

            string name = parts[2];

            if (hasKey && int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int key))
            {
                var hierMems = _accessor.GetHierarchyMembers(_conn, hierUniqueName);

                if (hierMems.memberLookupByKey.TryGetValue(key, out MemberInfo mi))
                {
                    name = mi.Name;
                }
            }

            var drillMem = new DrillMember
            {
                Dimension = dim,
                Hierarchy = hier,
                Name = name,
                DrillType = drillHierarchyReversed ? DrillTypes.Under : DrillTypes.Over
            };

            return drillMem;
        }

        /// <summary>
        /// Key-based element with the selection's level or count settings applied.
        /// </summary>
        private Element CreateElement(int key, MemberSelection sel)
        {
            Element el = CreateElement(key, sel.SelectionType);
            ConfigureElement(sel, el);
            return el;
        }

        private Element CreateElement(string hier, string un, MemberSelection sel)
        {
            Element el = CreateElement(hier, un, sel.SelectionType);
            ConfigureElement(sel, el);
            return el;
        }

        /// <summary>
        /// Offsets are zero-based and element levels one-based. Example: Level with Offset 1 gives
        /// FromLevel and ToLevel 2; Range with Offsets 0 and 2 gives 1 to 3. NextX and PrevX copy
        /// Offset as Count, and other types are left unchanged.
        /// </summary>
        private static void ConfigureElement(MemberSelection sel, Element el)
        {
            switch (sel.SelectionType)
            {
                case MemberSelectionType.Range:
                    el.FromLevel = sel.Offset.Value + 1;
                    el.ToLevel = sel.Offset2.Value + 1;
                    break;
                case MemberSelectionType.NextX:
                case MemberSelectionType.PrevX:
                    el.Count = sel.Offset.Value;
                    break;

                case MemberSelectionType.Level:
                    el.FromLevel = sel.Offset.Value + 1;
                    el.ToLevel = sel.Offset.Value + 1;
                    break;
            }
        }

        private Element CreateElement(int key, MemberSelectionType selType)
        {
            Element el = new Element
            {
                Key = key,
                Relationship = Convert(selType)
            };

            return el;
        }

        private Element CreateElement(string hier, string un, MemberSelectionType selType)
        {
            // Note that the unique and full names are supported by Lordanor
            if (!MdxParser.TryParseUniqueNameParts(un, out var parts, true, out bool hasKey)) throw new InvalidOperationException("Invalid unique name " + un);
            string name = parts[2];
            // Surrounding brackets or braces and trailing '#' are stripped to expose a tag.
            // Example: "{#Top}" becomes "#Top", which starts with '#' and is sent as Tag.
            string tag = name.TrimStart('[', '{').TrimEnd(']', '}', '#');

            if (_accessor.UseTags && name != "*" && tag.StartsWith("#"))
            {
                return new Element
                {
                    Tag = tag,
                    Relationship = Convert(selType)
                };
            }

            // Key-form names with an integer key go by key when keys are enabled. Otherwise the
            // key is translated to the member name, and any lookup failure, such as a missing key,
            // is rethrown as ArgumentException naming the key and hierarchy.
            if (hasKey && int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int key))
            {
                if (_useDimKeysInQuery)
                {
                    // Referencing by key if supported this is a lot faster and doesn't suffer from issues caused by characters defined as MDX syntax
                    return new Element
                    {
                        Key = key,
                        Relationship = Convert(selType),
                    };
                }

                try
                {
                    var hierMems = _accessor.GetHierarchyMembers(_conn, hier);

                    // Lordanor needs to use names, not keys
                    name = hierMems.memberLookupByKey[key].Name;
                }
                catch (Exception e)
                {
                    throw new ArgumentException(string.Format("Could not find member with key {0} in {1}.", key, hier), e);
                }

                return new Element
                {
                    Name = name,
                    Relationship = Convert(selType),
                };
            }

            // Non-key names, and key forms whose key is not an integer, are sent by name as
            // parsed.
            return new Element
            {
                Name = name,
                Relationship = Convert(selType),
            };
        }

        /// <summary>
        /// Tag element with the selection's level or count settings applied.
        /// </summary>
        private Element CreateTagElement(string tag, MemberSelection sel)
        {
            Element el = CreateTagElement(tag, sel.SelectionType);
            ConfigureElement(sel, el);
            return el;
        }

        private Element CreateTagElement(string tag, MemberSelectionType selType)
        {
            return new Element
            {
                Tag = tag,
                Relationship = Convert(selType)
            };
        }
        
        /// <summary>
        /// Level and Range both map to Descendants, and ConfigureElement then limits them with
        /// level bounds. None maps to Self, and unlisted types throw.
        /// </summary>
        private static RelationshipTypes Convert(MemberSelectionType selectionType)
        {
            switch (selectionType)
            {
                case MemberSelectionType.None:
                { return RelationshipTypes.Self; }

                case MemberSelectionType.SelfAndChildren:
                { return RelationshipTypes.Children; }

                case MemberSelectionType.Descendants:
                case MemberSelectionType.Level:
                    { return RelationshipTypes.Descendants; }

                case MemberSelectionType.LowestDescendants:
                { return RelationshipTypes.LeafDescendants; }

                case MemberSelectionType.FirstChild:
                { return RelationshipTypes.FirstChild; }

                case MemberSelectionType.LastChild:
                { return RelationshipTypes.LastChild; }

                case MemberSelectionType.SameLevel:
                { return RelationshipTypes.SameLevel; }

                case MemberSelectionType.Siblings:
                { return RelationshipTypes.Siblings; }

                case MemberSelectionType.Parent:
                { return RelationshipTypes.Parent; }

                case MemberSelectionType.Ancestors:
                { return RelationshipTypes.Ancestors; }

                case MemberSelectionType.FirstSibling:
                { return RelationshipTypes.FirstSibling; }

                case MemberSelectionType.LastSibling:
                { return RelationshipTypes.LastSibling; }

                case MemberSelectionType.PrevX:
                { return RelationshipTypes.SelfAndPrevious; }

                case MemberSelectionType.NextX:
                { return RelationshipTypes.SelfAndNext; }

                case MemberSelectionType.Range:
                    { return RelationshipTypes.Descendants; }
                default:
                { throw new NotImplementedException(); }
            }
        }

        /// <summary>
        /// The three positive substring searches use like and their negations use not like.
        /// NotExact uses &lt;&gt;, and every other type, including Exact and RegularExpression,
        /// uses =.
        /// </summary>
        private static string Convert(SearchStringTypes searchType)
        {
            switch (searchType)
            {
                case SearchStringTypes.Contains:
                case SearchStringTypes.EndsWith:
                case SearchStringTypes.StartsWith:
                { return "like"; }

                case SearchStringTypes.NotContains:
                case SearchStringTypes.NotEndsWith:
                case SearchStringTypes.NotStartsWith:
                { return "not like"; }

                case SearchStringTypes.NotExact:
                { return "<>"; }

                default:
                { return "="; }
            }
        }

        /// <summary>
        /// Exact, NotExact and RegularExpression text passes through raw. Other types are escaped
        /// and wrapped with % to match their position. Example: StartsWith "50%_off" becomes
        /// "50[%][_]off%".
        /// </summary>
        private string ConvertSearch(string searchFor, SearchStringTypes searchType)
        {
            if (searchType == SearchStringTypes.Exact || searchType == SearchStringTypes.NotExact || searchType == SearchStringTypes.RegularExpression)
                return searchFor;

            // Using like, so need to escape any like characters
            string escapedContent = GetEscapedStringForLike(searchFor);

            switch (searchType)
            {
                case SearchStringTypes.StartsWith:
                case SearchStringTypes.NotStartsWith:
                { return escapedContent + "%"; }


                case SearchStringTypes.Contains:
                case SearchStringTypes.NotContains:
                { return "%" + escapedContent + "%"; }

                case SearchStringTypes.EndsWith:
                case SearchStringTypes.NotEndsWith:
                { return "%" + escapedContent; }

                default:
                { return searchFor; }
            }
        }

        /// <summary>
        /// Each wildcard is wrapped in brackets so it matches literally. Replacing % first cannot
        /// disturb the later pass, since "[%]" contains no underscore.
        /// </summary>
        internal static string GetEscapedStringForLike(string searchFor)
        {
            // Lordanor is currently using MSSQL LIKE which requires [] for escape
            // https://docs.microsoft.com/en-us/sql/t-sql/language-elements/like-transact-sql
            return searchFor.Replace("%", "[%]").Replace("_", "[_]");
        }
        
        /// <summary>
        /// This any axis are not defined in the query we need to populate them with default members.
        /// </summary>
        /// <param name="checkforEmptyRows">If we are following on from a drill query, do not force place a default row
        /// as it will cause the drill to fail (Members already exist on the unplaced row).
        /// </param>
        private void SetupDefaults(bool checkforEmptyRows)
        {
            // Dimension names already placed on any axis, compared as plain strings.
            var queryDims = _query.Slicers.Dimensions
                .Select(d => d.Dimension)
                .Union(_query.Columns.Dimensions.Select(d => d.Dimension))
                .Union(_query.Rows.Dimensions.Select(d => d.Dimension))
                .Union(_query.Axes.SelectMany(ax => ax.Dimensions).Select(d => d.Dimension))
                .ToHashSet();

            // Cube dimensions whose default hierarchy is visible under model view info; these are
            // the ones the query must mention somewhere.
            var dims = _accessor.GetDimensions(_rep.Connection);
            var cubeDims = dims
                .Where(d => WriteHierarchy(d["DEFAULT_HIERARCHY"]))
                .Select(d => d["DIMENSION_NAME"])
                .ToHashSet();

            // If the axis is empty, a slicer dimension holding no real selection is moved onto it
            // and the axis is flagged as added. If no such dimension exists, the query fails with
            // the axis name.
            void checkAxisHasDimensions(Axes ax, QueryAxisSpec axis)
            {
                if (axis.Dimensions.Count == 0)
                {
                    DimensionSetSpec slicerDim;
                    try
                    {
                        slicerDim = getEmptyDimension();
                    }
                    catch (InvalidOperationException e)
                    {
                        throw new Exception($"Cannot run query as there is no dimension on {ax}.", e);
                    }

                    // Removed from the slicers first, so the dimension sits on exactly one axis.
                    _query.Slicers.Dimensions.Remove(slicerDim);
                    axis.Dimensions.Add(slicerDim);
                    axis.XL3AddedDimension = true;
                }
            }

            // A slicer dimension qualifies if it has no selections, or exactly one Element named
            // "*" with Self relationship; the first match in slicer order is taken.
            DimensionSetSpec getEmptyDimension()
            {
                var dimSpec = _query.Slicers.Dimensions.FirstOrDefault(d => {
                    if (d.QuerySpec.Count == 0) return true;

                    if (d.QuerySpec.Count != 1)
                        return false;

                    if (!(d.QuerySpec[0] is Element e && e.Name == "*"))
                        return false;

                    return e.Relationship == RelationshipTypes.Self;
                });

                return dimSpec ?? throw new InvalidOperationException("Could not find an empty dimension for report axis");
            }

            // Each missing dimension gets its default hierarchy's default member. The first one
            // goes to Columns if that is empty, the next to Rows if that is empty, and the rest to
            // the slicers. Example: with Rows filled and dimensions A, B, C missing, A lands on
            // Columns and B and C on the slicers.
            cubeDims.ExceptWith(queryDims);  // Remove any dims already in the query
            foreach (var dim in cubeDims)
            {
                DimensionSetSpec dimSp = new DimensionSetSpec { Dimension = dim, EffectiveDate = EffectiveDate };

                // Always found, since cubeDims was built from this same list.
                var defHier = dims.First(d => d["DIMENSION_NAME"] == dim)["DEFAULT_HIERARCHY"];
                var defMem = GetDefaultMember(defHier);
                dimSp.QuerySpec.Add(CreateElement(defHier, defMem, Data.ReportDefinition.MemberSelectionType.None));

                AxisSpec axSp;
                // Where do we put the new dim, preference goes to columns, then rows 
                if (_query.Columns.Dimensions.Count == 0)
                {
                    axSp = _query.Columns;
                }
                else if (_query.Rows.Dimensions.Count == 0)
                {
                    axSp = _query.Rows;
                }
                else
                {
                    // Otherwise, we put it on the slicer axis
                    axSp = _query.Slicers;
                }

                axSp.Dimensions.Add(dimSp);
                axSp.XL3AddedDimension = true;
            }

            // Columns are always checked, because even after placing missing dimensions they stay
            // empty when nothing was missing.
            checkAxisHasDimensions(Axes.Columns, _query.Columns);

            if (checkforEmptyRows)
                checkAxisHasDimensions(Axes.Rows, _query.Rows);
        }
        
        /// <summary>
        /// Check if the model view info defines the hierarchy passed in as hidden and if so, don't include it in the query
        /// </summary>
        private bool WriteHierarchy(string hierarchyUniqueName)
        {
            // model view info might alter the visibility
            if (_accessor.TryGetModelViewInfo(_conn, out var modelViewInfo))
            {
                // Is this a dimension (opposed to a measure)?
                if (int.Parse(_accessor.GetHierProp(_conn, hierarchyUniqueName,
                        "DIMENSION_TYPE"), CultureInfo.InvariantCulture) != 2)
                {
                    // A hierarchy is hidden only when model view info exists, its dimension type
                    // passes the check above and its mapping's axis is Hidden. A missing mapping
                    // leaves lordanorMapping null, and the hierarchy stays visible.
                    var (dim, hier) = GetQueryDimensionAndHierarchy(hierarchyUniqueName);

                    _accessor.TryGetHiearchy(modelViewInfo.modelViewDimensions, dim, hier, out var lordanorMapping);

                    if (lordanorMapping?.axis == ViewAxis.Hidden)
                    {
                        return false;
                    }
                }
            }

            // Without model view info, or with a visible mapping, the hierarchy is written.
            return true;
        }
    }
}
