/*
 * Abstract base that turns a report's dimension selections into MDX set text for the owning query.
 * A derived class supplies WriteSet. WriteMdx either writes that set inline or, when
 * WriteAsWithSet is on, registers it with the query and writes only the name it gets back. The
 * helper methods build tuple clauses across dimensions: for each dimension they write nothing, a
 * default member, an inline selection expression, or a with-member that aggregates a larger set
 * and is registered with the query. AddGroupingClause chooses by the runtime type of the selection
 * item, and AppendSelectionMdx chooses by the selection type. Server type and provider support
 * flags from the data engine pick between different spellings of the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using System.Globalization;
using TalmeVio.Resources;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    
    // Base Class for MDX calculations. All other calcualtion building blocks are derived from this class
    internal abstract class MdxSet  
    {
        /// <summary>
        /// Derived classes append their own set expression here. WriteMdx calls it on the inline
        /// path, and RegisterWithSet calls it to capture the definition text.
        /// </summary>
        protected abstract void WriteSet(System.Text.StringBuilder sbMdx);

        /// <summary>
        /// The owning query. It supplies the data engine, the report and its connection, generated
        /// names, and the registration of with sets and with members that all helpers below rely
        /// on.
        /// </summary>
        protected Query m_Query;
        internal MdxSet(Query query)
        {
            m_Query = query;
        }

        /// <summary>
        /// When true, WriteMdx writes only WithSetName, and the set body goes to the query's with
        /// clause.
        /// </summary>
        public bool WriteAsWithSet { get; set; }

        /// <summary>
        /// Filled by RegisterWithSet. It holds a generated name, or, when with-clause registering
        /// is disabled, the full set text itself.
        /// </summary>
        public string WithSetName { get; protected set; }

        /// <summary>
        /// Filled only when the set is actually registered with the query. It stays unset when
        /// registering is disabled.
        /// </summary>
        public string WithSetDefinition { get; protected set; }

        /// <summary>
        /// Entry point used by callers and by the Mdx property. It appends into the caller's
        /// builder rather than returning a string.
        /// </summary>
        internal void WriteMdx(System.Text.StringBuilder sb)
        {
            if (WriteAsWithSet)
            {
                // Registration must come first, because WithSetName is empty until RegisterWithSet
                // has run.
                RegisterWithSet();
                sb.Append(WithSetName);
            }
            else
                WriteSet(sb);
        }

        /// <summary>
        /// Does its work only while WithSetName is null or empty, so repeated calls reuse the
        /// cached name and do not register the same set again. Changes made to the derived set
        /// after the first registration are therefore not picked up.
        /// </summary>
        internal void RegisterWithSet()
        {
            if (string.IsNullOrEmpty(WithSetName))
            {
                StringBuilder  sb = new StringBuilder();
                // The definition is rendered before the branch because both outcomes need the
                // text: one as the definition, the other as the name itself.
                WriteSet(sb);
                if (m_Query.EnableRegisteringWithClause)
                {
                    // Name and definition are both assigned before RegisterWithSet(this), so the
                    // query can read both properties from the object it receives.
                    WithSetName = m_Query.GetWithSetName();
                    WithSetDefinition = sb.ToString();
                    m_Query.RegisterWithSet(this);
                }
                else
                {
                    // With registering disabled, the full set text is stored as the name, so
                    // WriteMdx still emits the whole expression inline.
                    WithSetName = sb.ToString();
                }
            }
        }

        /// <summary>
        /// Each read builds a new string through WriteMdx. When WriteAsWithSet is true, reading it
        /// can register a with set with the query as a side effect.
        /// </summary>
        internal string Mdx
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                WriteMdx(sb);
                return sb.ToString();
            }
        }

        // This is used for generation of MDX queries.  When set to false, members will not be included
        // inside the set and so we can generate more efficient MDX queries.

        internal static bool RequiresWriting(Dimension dim)
        {
            // Shorthand that always counts a measures dimension as needing writing.
            return RequiresWriting(dim, true);
        }
        /// <summary>
        /// A dimension needs writing if it has member selections, an MDX override method, or is the
        /// measures dimension while measures are forced. For example, a non-measures dimension with
        /// no selections and no override returns false, and AddTupleClause skips it.
        /// </summary>
        internal static bool RequiresWriting(Dimension dim, bool AlwaysIncludeMeasures)
        {
            return dim.MemberSelections.Count > 0 || dim.MdxOverrideMethod != MdxOverrideMethods.None || (dim.DimensionType == DimensionTypes.Measures && AlwaysIncludeMeasures) ;
        }

        /// <summary>
        /// Same test, except that a dimension whose DimensionUniqueName equals DimensionToIgnore
        /// always returns false.
        /// </summary>
        internal static bool RequiresWriting(Dimension dim, bool AlwaysIncludeMeasures, string DimensionToIgnore)
        {
            // This call is to make sure derived classes are overloaded correctly.
            return dim.DimensionUniqueName != DimensionToIgnore && RequiresWriting(dim, AlwaysIncludeMeasures);
        }


        /// <summary>
        /// Returns, in ascending level order, the unique names of the hierarchy's levels whose
        /// member properties include a PROPERTY_NAME exactly equal to property. It makes one
        /// metadata call per level, and the list is empty when no level matches.
        /// </summary>
        protected List<string> LevelsForProperty(string hierarchy, string property)
        {
            List<string> lst = new List<string>();
            // LEVEL_NUMBER is converted to an integer before sorting, so level 10 orders after
            // level 2 rather than between 1 and 2 as text would.
            foreach (var l in m_Query.DataEngine.GetHierLevels(m_Query.Report.Connection, hierarchy).OrderBy(l => Convert.ToInt32(l["LEVEL_NUMBER"])))
            {
                string lun = l["LEVEL_UNIQUE_NAME"];

                if (m_Query.DataEngine.GetMemberPropertiesByLevel(m_Query.Report.Connection, lun, false, false).Any(lp => lp["PROPERTY_NAME"] == property))
                {
                    lst.Add(lun);
                }
            }
            return lst;
        }

        /// <summary>
        /// Writes Prefix once, before the first dimension that needs writing, separates entries
        /// with commas, and writes Suffix only if something was written. It returns whether
        /// anything was written. Example: dimensions A (has selections), B (none, not measures) and
        /// C (has selections) with prefix " ( " and suffix " ) " give " ( A,C ) ". If no dimension
        /// qualifies, nothing is appended and the result is false.
        /// </summary>
        protected bool AddTupleClause(StringBuilder sb, IEnumerable<Dimension> Dims, string Prefix, string Suffix, bool AlwaysIncludeMeasures, bool IncludeSetBraces, bool WriteWithMember)
        {
            bool Written = false;
            // Starts empty so the first entry gets no leading comma. It becomes a comma after each
            // written entry.
            string Sep = "";

            foreach (Dimension d in Dims)
            {
                if (RequiresWriting(d, AlwaysIncludeMeasures))
                {
                    if (!Written)
                    {
                        Written = true;
                        sb.Append(Prefix);
                    }

                    sb.Append(Sep);
                    AddTupleSet(sb, d, AlwaysIncludeMeasures, IncludeSetBraces, WriteWithMember);
                    Sep = ",";
                }
            }

            if (Written)
            {
                sb.Append(Suffix);
            }
            return Written;
        }

        // Add a tuple to the query that represents the given dimension.  In cases where we don't need to specify
        // a dimension - then we just establish the default member
        protected void AddTupleSet(StringBuilder sb, Dimension dim, bool AlwaysIncludeMeasures, bool IncludeSetBraces, bool WriteWithMember)
        {
            if (dim.MemberSelections.Count > 0 || dim.MdxOverrideMethod != MdxOverrideMethods.None)
            {
                if (TupleRequiresAggregate(dim))
                {
                    
                    // Only write an aggregate function around the set if it contains more than one item

                    MdxSet ms = MdxGenerator.GetDimensionClauseTuples(m_Query, dim);
                    // In with-member mode, a calculated member name stands in place of the set.
                    // Its definition, an aggregate over the set, is registered with the query.
                    if (WriteWithMember)
                    {
                        // The member sits under the dimension's own unique name, with a caption
                        // supplied by the query in brackets, for example "[Geo].[Geo]" + ".[" +
                        // caption + "]".
                        string WithMemberName = dim.UniqueName + ".[" + m_Query.GetWithMemberCaption() + "]";
                        sb.Append(WithMemberName);
                        MdxSet smExistiingOnWith = ms;

                        // If we have an axis dimension on the axis being processed, then modify the with statement to include an EXISTING 
                        // when we are including previous hierarchies on the axis

                        if ((from ax in Axis.QueryAxes
                            select new { ax = ax, axis = m_Query.Report.Axes[ax] } into a
                            select new { a = a, axisSets = MdxGenerator.GetAxisDimensinality(m_Query, a.axis) } into a
                            where a.axisSets != null
                            from hier in a.axisSets
                            where hier != null && m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, hier, "DIMENSION_UNIQUE_NAME") == dim.DimensionUniqueName
                            select hier).Any() && m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "EXISTING") && Existing.UseInWithClauseAggregates(m_Query))
                        {
                            smExistiingOnWith = new Existing(m_Query) { InnerSet = smExistiingOnWith };
                        }

                        // The aggregate kind comes from the dimension's AggregateFunction setting.
                        // The Mdx of the aggregate, built over the possibly wrapped set, becomes
                        // the registered member definition.
                        AggregateFunctionBase agg = GetAggregateFunction(dim);
                             agg.InnerSet = smExistiingOnWith;
                        m_Query.RegisterWithMember(dim.UniqueName, WithMemberName , agg.Mdx, false);
                    }
                    else
                    {
                        // Outside with-member mode, the multi-member set is written inline, in
                        // braces if the caller asked for them.
                        if (IncludeSetBraces)
                        {
                            sb.Append("{");
                        }
                        ms.WriteMdx(sb);
                        if (IncludeSetBraces)
                        {
                            sb.Append("}");
                        }
                    }
                }
                else
                {
                    if (IncludeSetBraces)
                    {
                        sb.Append("{");
                    }

                    // Just write one element of the set inline.
                    if (dim.MemberSelections.Count == 0)
                    {
                        sb.Append(GetDefaultMemberMdx(dim));
                    }
                    else
                    {
                        // On this path there is exactly one selection, because two or more would
                        // have made TupleRequiresAggregate return true. Only the first selection
                        // is rendered.
                        MemberSelection ms = dim.MemberSelections[0];
                        AddGroupingClause(sb, dim, ms);
                    }

                    if (IncludeSetBraces)
                    {
                        sb.Append("}");
                    }
                }

            }
            else
            {
                // Without selections or an override, only the measures dimension is written, as
                // its default member, and only when measures are forced. Otherwise nothing is
                // appended.
                if (dim.DimensionType == DimensionTypes.Measures && AlwaysIncludeMeasures)
                {
                    sb.Append(GetDefaultMemberMdx(dim));
                }
            }
        }
        /// <summary>
        /// Uses the aggregate type configured on the dimension.
        /// </summary>
        internal AggregateFunctionBase GetAggregateFunction(Dimension dim)
        {
            return GetAggregateFunction(m_Query, dim.AggregateFunction);
        }

        /// <summary>
        /// Returns a new function object on every call. Default, and any value not listed, goes to
        /// AggregateFunction.Create, which decides the actual aggregation.
        /// </summary>
        internal static AggregateFunctionBase GetAggregateFunction(Query q, AggregateTypes agg)
        {
            switch (agg)
            {
                case AggregateTypes.Sum:
                    return new SumFunction(q);

                case AggregateTypes.Average:
                    return new AverageFunction(q);

                case AggregateTypes.Min:
                    return new MinimumFunction(q);

                case AggregateTypes.Max:
                    return new MaximumFunction(q);

                case AggregateTypes.Count:
                    return new CountFunction(q);
                case AggregateTypes.Default:
                default:
                    return AggregateFunction.Create(q);
            }
        }

        // Add a tuple to the query that represents the given set.  This set contains either 
        // the children of a given set or inner members of a given member function.
        protected void AddTupleClauseWithMeasure(StringBuilder sbMdx, IEnumerable<Dimension> Dims, bool IncludeSetBraces)
        {
            // With a measures hierarchy named [Measures], this is "[Measures].CurrentMember".
            string MeasuresCurrentMember = m_Query.Report.MeasuresHierarchyUniqueName + ".CurrentMember";
            bool refMeasureAdded = false;

            // A null Dims counts as having no measures dimension and writes no dimensions.
            bool measureDimension = Dims != null && Dims.Any(d => d.UniqueName == m_Query.Report.MeasuresHierarchyUniqueName);

            string Suffix = measureDimension ? " ) " : " , ";
            if (Dims != null)
            {
                // The result tells whether the opening " ( " was already written by
                // AddTupleClause, so the measure below is not given a second parenthesis.
                refMeasureAdded = AddTupleClause(sbMdx, Dims, " ( ", Suffix, false, IncludeSetBraces, true);
            }

            if (!measureDimension)
            {
                if(!refMeasureAdded)
                    sbMdx.Append(" ( ");

                sbMdx.Append(MeasuresCurrentMember + " ) " );
            }
        }


        // Check whether the tuple representing a given dimension needs to be aggregated or simply writes out child items in the tuple
        protected bool TupleRequiresAggregate(Dimension dim)
        {
            if (dim.MdxOverrideMethod != MdxOverrideMethods.None)
            {
                return true;
            }

            int ItemCount = dim.MemberSelections.Count;

            switch (ItemCount)
            {
                case 0:
                    // i.e. No items - only cost centers with current member.  No aggregation required
                    return false;
                case 1:
                    {
                        MemberSelection z = dim.MemberSelections[0];
                        // Custom written cell calculation expands into multiple items based on the query
                        // context.  I.e u want cost center.  If there is only one c/c it will return one item, if there are many c/c ir returns one item for each 
                        if (z.IsCustom && m_Query.HasMultipleRangeMembers(z))
                            return true; // aggregate back to a single tuple 

                        // Items of these types can expand to many members whatever the selection
                        // type, so they are always aggregated.
                        if (z.Item is MdxSelectionItem || z.Item is HierarchyMembers)
                            return true;

                        // Types that name a single member return false, and types that produce a
                        // range or set return true. An unknown selection type throws
                        // ArgumentException.
                        switch (z.SelectionType)
                        {
                            case MemberSelectionType.Member:
                            case MemberSelectionType.FirstChild:
                            case MemberSelectionType.LastChild:
                            case MemberSelectionType.Parent:
                            case MemberSelectionType.FirstSibling:
                            case MemberSelectionType.LastSibling:
                            case MemberSelectionType.SessionSet:
                            case MemberSelectionType.SameLevel:
                                return false;
                            case MemberSelectionType.Children:
                            case MemberSelectionType.ChildrenToLevel:
                            case MemberSelectionType.LowestDescendants:
                            case MemberSelectionType.DescendantsToLevel:
                            case MemberSelectionType.LeadMember:
                            case MemberSelectionType.LagMember:
                            case MemberSelectionType.Level:
                            case MemberSelectionType.Siblings:
                            case MemberSelectionType.Ancestors:
                            case MemberSelectionType.Ascendants:
                            case MemberSelectionType.RangeBetweenLevels:
                            case MemberSelectionType.FirstVisibleAncestorLevel:
                            case MemberSelectionType.DescendantsAt:
                                return true;
                            default:
                                throw new System.ArgumentException();
                        }
                    }
                default: 
                    return true;
            }
        }


        // Write out the MDX required to define a member function selection such as Level(geo) etc.
        // All supported MDX functions must be defined in the MemberSelection enum
        internal void AddGroupingClause(System.Text.StringBuilder sbMdx, Dimension dim, MemberSelection mem)
        {
            string Sep = "";

            if (mem.Item is Member)
            {
                AppendSelectionMdx(sbMdx, dim, mem, Sep, mem.Item.UniqueName );
            }
            else if (mem.Item is Level)
            {
                // A level selection can resolve to several unique names. Each one gets its own
                // expression, separated by commas.
                foreach (string un in m_Query.GetSelectionUniqueNames(dim, mem))
                {
                    string sLevelAcrossAll = GetLevelSelectionMdx(dim, un , mem);
                    sbMdx.Append(Sep + sLevelAcrossAll);
                    Sep = ",";
                }
            }
            else if (mem.Item is MdxSelectionItem)
            {
                string val = GetMdx(dim, (MdxSelectionItem)mem.Item);
                AppendSelectionMdx(sbMdx, dim, mem, Sep, val);
            }
            else if (mem.IsCustom)
            {
                IList<string> customSelections = m_Query.GetSelectionUniqueNames(dim, mem);

                // Treat two sessions sets differently - doing a simple substitution would be fine (and was working fine) when the 
                // only type of session sets were pure sets of hierarchy members. But now we have an option to group sessions sets
                // by hierarchy. In order to preserve the shading of the session set it has to be grouped and ordered as per the 
                // grouping term, and persist when there are other sets on the report.
                if (mem.SelectionType == MemberSelectionType.SessionSet)
                {
                    // All custom names form one braced set that becomes a single item. For
                    // SessionSet, AppendSelectionMdx turns it into a registered aggregate with
                    // member.
                    string strda = TalmeVio.StringExtensions.Join(customSelections, ",", "{", "}");
                    AppendSelectionMdx(sbMdx, dim, mem, Sep, strda);
                    return;
                }

                // With no resolved names, the empty set "{ }" is written unless the report asks
                // for the default member, in which case nothing is appended here.
                if (customSelections.Count == 0)
                {
                    // if we didnt have any range members then lose the tuple (assumption)
                    if (!m_Query.Report.UseDefaultMemberForEmptySelections)
                    {
                        sbMdx.Append("{ }");
                        return;
                    }
                }
                else
                {
                    foreach (string un in customSelections)
                    {
                            // Each resolved name gets the selection function applied separately,
                            // and the results are separated by commas.
                            AppendSelectionMdx(sbMdx, dim, mem, Sep, un);
                            Sep = ",";
                    }
                }
            }
            else if (mem.Item is MicroChartMember)
            {
                // The micro chart is registered with the query first. Its unique name is then
                // appended as is, and the selection type is ignored.
                CustomMdxGenerator.RegisterMicroChart(m_Query, dim, mem.Item as MicroChartMember);
                sbMdx.Append(mem.Item.UniqueName);
            }
            else if (mem.Item is CurrentMember)
            {
                AppendSelectionMdx(sbMdx, dim, mem, Sep, GetCurrentMemberMdx(dim));
            }
            else if (mem.Item is DefaultMember)
            {
                AppendSelectionMdx(sbMdx, dim, mem, Sep, GetDefaultMemberMdx(dim));
            }
            else if (mem.Item is Kpi)
            {
                // The KPI is written by its query-resolved unique name, and the selection type is
                // ignored.
                AppendKpiMdx(sbMdx, (Kpi)mem.Item);

            }
            else if (mem.Item is CalculatedMember)
            {
                CalculatedMember c = (CalculatedMember)mem.Item;
                // A Member selection registers the calculation with the query and uses the
                // returned name. Any other selection type inlines MDX generated from the
                // calculation, then applies the selection function to it.
                if (mem.SelectionType == MemberSelectionType.Member)
                {
                    string strdx = m_Query.RegisterCalculationAndGetUniqueName(dim.UniqueName, c);
                    AppendSelectionMdx(sbMdx, dim, mem, Sep, strdx);
                }
                else
                {
                    string strdx = CustomMdxGenerator.GenerateMdx(m_Query, c);
                    AppendSelectionMdx(sbMdx, dim, mem, Sep, strdx);
                }
            }
            else if (mem.Item is HierarchyMembers)
            {
                HierarchyMembers hm = (HierarchyMembers)mem.Item;
                // AllMembers also returns calculated members, while Members does not. For example,
                // a dimension "[Geo].[City]" gives "[Geo].[City].AllMembers".
                string members = hm.IncludedCalculatedMembers ? "AllMembers" : "Members";
                sbMdx.Append(Sep + dim.UniqueName + "." + members);
            }
            else if (mem.Item is TupleSet)
            {
                // Each resolved tuple becomes a Tuple whose members are joined with "*". A member
                // that is not already a set is wrapped in braces, so every operand of the cross
                // product is a set.
                List<List<Query.ResolvedRangeMember>> result = m_Query.GenerateTupleSet((TupleSet)mem.Item);

                SetList tSet = new SetList(m_Query);
                foreach (List<Query.ResolvedRangeMember> tuple in result)
                {
                    Tuple t = new Tuple(m_Query);
                    t.SetSeperator = "*";
                    t.Members.AddRange(tuple.Select(x => x.isSet ? x.resolvedText : "{" + x.resolvedText + "}"));
                    tSet.Sets.Add(t);
                }
                StringBuilder sbMdxt = new StringBuilder();
                tSet.WriteMdx(sbMdxt);
                string val = sbMdxt.ToString();
                AppendSelectionMdx(sbMdx, dim, mem, Sep, val);
            }
            else if(mem.Item is TupleArray)
            {
                TupleArray tupleArray = mem.Item as TupleArray;
                SetList tSet = new SetList(m_Query);

                // A tuple array fills the set list directly, without the resolve step used for
                // TupleSet.
                tSet.Populate(tupleArray);

                StringBuilder sbMdxt = new StringBuilder();
                tSet.WriteMdx(sbMdxt);
                string val = sbMdxt.ToString();
                AppendSelectionMdx(sbMdx, dim, mem, Sep, val);
            }
            else if (mem.Item == null)
            {
                throw new ArgumentNullException("mem.Item");
            }
        }

        /// <summary>
        /// Chooses the text for an MDX selection item. On TM1, a named set that is not a session
        /// set becomes TM1SubsetToSet over the set's TM1_SET_NAME. A between item becomes a
        /// BetweenFunction when the provider lacks HIER_AND_CAP_AS_UNIQUE_NAME. Everything else
        /// uses the item's own Mdx.
        /// </summary>
        private string GetMdx(Dimension dim, MdxSelectionItem item)
        {
            if (m_Query.ServerType == ServerTypes.TM1 && dim != null)
            {
                NamedSet ns = item as NamedSet;
                if (ns != null && IsServerNamedSet(dim, ns))
                {
                    string name = m_Query.DataEngine.GetNamedSetProp(m_Query.Report.Connection, item.UniqueName, "TM1_SET_NAME");
                    return "TM1SubsetToSet(" + dim.UniqueName + ", " + MdxGenerator.QuoteString(name) + ")";
                }
            }

            BetweenSelectionItem between = item as BetweenSelectionItem;
            if (between != null && !m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "HIER_AND_CAP_AS_UNIQUE_NAME"))
            {
                BetweenFunction bf = new BetweenFunction(m_Query)
                {
                    Dimension = dim.UniqueName,
                    Between = between,
                };
                return bf.Mdx;
            }

            return item.Mdx;
        }

        /// <summary>
        /// Treats a named set as a server set when no session calculation of type SessionSet has
        /// exactly the same caption.
        /// </summary>
        bool IsServerNamedSet(Dimension dim, NamedSet set)
        {
            return !(from s in m_Query.DataEngine.GetSessionCalculations(m_Query.Report.Connection).OfType<SessionSet>()
                     where s.Caption == set.Caption
                     select s).Any();
        }


        // Each item that derive from this base class could require either an inline MDX fragment or
        // a calculation.  
        private string GetLevelSelectionMdx(Dimension dim, string un, MemberSelection selection)
        {
            MemberSelectionType selectionType = selection.SelectionType;
            switch (selectionType)
            {
                case MemberSelectionType.ChildrenToLevel:
                case MemberSelectionType.LowestDescendants:
                case MemberSelectionType.DescendantsToLevel:
                case MemberSelectionType.SessionSet:
                case MemberSelectionType.RangeBetweenLevels:
                case MemberSelectionType.DescendantsAt:
                    {
                        string caption = null;
                        // For a session set, the with-member title becomes the item caption
                        // followed by the word "Level" in the engine's language.
                        if (selection.SelectionType == MemberSelectionType.SessionSet && selection.Item.Caption != null)
                        {
                            caption = selection.Item.Caption + " " + TextResources.GetString("Level", m_Query.DataEngine.LangID);
                        }
                        string str = GetLevelMembersSelectionMdx(un);
                        StringBuilder sb = new StringBuilder();
                        AppendSelectionMdx(sb, dim, selection, null, str, caption);
                        return sb.ToString();
                    }
                case MemberSelectionType.FirstVisibleAncestorLevel:
                    {
                        string levelUniqueName = m_Query.GetFirstVisibleAncestorLevel(dim, un);
                        return GetLevelMembersSelectionMdx(levelUniqueName);
                    }
            }
            return GetLevelMembersSelectionMdx(un);
        }

        private string GetLevelMembersSelectionMdx(string levelUniqueName)
        {
            // The syntax for listing a level's members depends on the provider.
            return m_Query.ProviderInfo.GetLevelMembersSelectionMdx(levelUniqueName);
        }

        /// <summary>
        /// Appends strSep followed by the MDX function that the selection type applies to un. The
        /// caption, when given, overrides the item caption as the SessionSet member title. An
        /// unknown selection type throws ArgumentException.
        /// </summary>
        private void AppendSelectionMdx(StringBuilder sbMdx, Dimension dim, MemberSelection mem, string strSep, string un, string caption = null)
        {

            MemberSelectionType selectionType = mem.SelectionType;
            switch (selectionType)
            {
                case MemberSelectionType.Member:
                    sbMdx.Append(strSep + un);
                    break;
                case MemberSelectionType.Children:
                    sbMdx.Append(strSep + un + ".Children");
                    break;
                case MemberSelectionType.FirstChild:
                    sbMdx.Append(strSep + un + ".FirstChild");
                    break;
                case MemberSelectionType.LastChild:
                    sbMdx.Append(strSep + un + ".LastChild");
                    break;
                case MemberSelectionType.ChildrenToLevel:
                    // Descendants with AFTER returns the members below un's own level. That level
                    // comes from un.Level when the provider supports LEVEL_FUNCTION, and is
                    // otherwise looked up in member metadata.
                    string lun = m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "LEVEL_FUNCTION")
                        ? un + ".Level" : m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, un, "LEVEL_UNIQUE_NAME");
                    sbMdx.Append(strSep + "Descendants(" + un + "," + lun + ",AFTER)");
                    break;
                case MemberSelectionType.LowestDescendants:
                    // The distance is formatted with the invariant culture, so the number has no
                    // culture-specific formatting.
                    string lowestLevelDistance = m_Query.ProviderInfo.LowestDescendantsDistance.ToString(CultureInfo.InvariantCulture);
                    sbMdx.Append(strSep + "Descendants(" + un + "," + lowestLevelDistance + ",LEAVES)");
                    break;
                case MemberSelectionType.DescendantsAt:
                    {
                        // Resolves the hierarchy level at Offset and returns the leaf descendants
                        // down to that level.
                        string levelUn = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, dim.UniqueName, mem.Offset.Value, "LEVEL_UNIQUE_NAME");
                        sbMdx.Append(strSep + "Descendants(" + un + "," + levelUn + ",LEAVES)");
                    }
                    break;
                    case MemberSelectionType.DescendantsToLevel:
                        {
                            // Returns only the descendants at the level found at Offset.
                            string levelUn = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, dim.UniqueName, mem.Offset.Value, "LEVEL_UNIQUE_NAME");
                            sbMdx.Append(strSep + "Descendants(" + un + "," + levelUn + ",SELF)");
                        }
                        break;
                case MemberSelectionType.RangeBetweenLevels:
                        {
                            // The inner call takes the members at the Offset level. The outer call
                            // expands them to the Offset2 level, also keeping the members in the
                            // levels between.
                            string lun1 = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, dim.UniqueName, mem.Offset.Value, "LEVEL_UNIQUE_NAME");
                            string lun2 = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, dim.UniqueName, mem.Offset2.Value, "LEVEL_UNIQUE_NAME");
                            string d1 = "Descendants(" + un + "," + lun1 + ",SELF)";
                            string d2 = "Descendants(" + d1 + "," + lun2 + ",SELF_AND_BEFORE)";
                        sbMdx.Append(strSep + d2);
                    }
                        break;
                case MemberSelectionType.LeadMember:
                    // Offset 3 gives "un:un.Lead(3)", a range from the member forward. LagMember
                    // mirrors this as "un.Lag(3):un".
                    sbMdx.Append(strSep + un + ":" + un + ".Lead(" + mem.Offset.Value.ToString() + ")");
                    break;
                case MemberSelectionType.LagMember:
                    sbMdx.Append(strSep + un + ".Lag(" + mem.Offset.Value.ToString() + "):" + un);
                    break;
                case MemberSelectionType.Level:
                    sbMdx.Append(strSep + un + ".Level.Members");
                    break;
                case MemberSelectionType.Siblings:
                    sbMdx.Append(strSep + un + ".Siblings");
                    break;
                case MemberSelectionType.Parent:
                    sbMdx.Append(strSep + un + ".Parent");
                    break;
                case MemberSelectionType.Ancestors:
                    {
                        // Writes one ancestor for each level above the member, highest first. For
                        // LEVEL_NUMBER 2 the result is "un.Parent.Parent,un.Parent". At level 0
                        // the member itself is written.
                        int level = Convert.ToInt32(m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, un, "LEVEL_NUMBER"));
                        if (level > 0)
                        {
                            for (int i = level; i >= 1; i--)
                            {
                                sbMdx.Append(strSep + un + ".Parent".Repeat(i));
                                strSep = ",";
                            }
                        }
                        else
                        {
                            sbMdx.Append(strSep + un);
                        }
                    }
                    break;
                case MemberSelectionType.Ascendants:
                    sbMdx.Append(strSep + "Ascendants(" + un + ")");
                    break;
                case MemberSelectionType.FirstSibling:
                    sbMdx.Append(strSep + un + ".FirstSibling");
                    break;
                case MemberSelectionType.LastSibling:
                    sbMdx.Append(strSep + un + ".LastSibling");
                    break;
                case MemberSelectionType.SessionSet:
                    {
                        // The title comes from the caption argument, then the item caption, then a
                        // query-generated caption. The set text becomes the inner set of the
                        // dimension's aggregate, that aggregate is registered as a with member,
                        // and only the member name is appended.
                        string Title = caption ?? mem.Item.Caption;
                        if (string.IsNullOrEmpty(Title))
                        {
                            Title = m_Query.GetWithMemberCaption();
                        }

                        AggregateFunctionBase af = GetAggregateFunction(dim);
                        StringFunction sf = new StringFunction(m_Query);
                        
                                        sf.SetDefinition = un;  
                        af.InnerSet =sf;
                        string eItem = af.Mdx;
                        string MeasureName = m_Query.DataEngine.FixMemberName(Title, dim.UniqueName);
                        
                        m_Query.RegisterWithMember(dim.UniqueName, MeasureName, eItem, false);
                     
                        sbMdx.Append(MeasureName);
                    }
                    break;
                case MemberSelectionType.SameLevel:
                    {
                        // A positive Offset maps each leaf descendant to its ancestor Offset
                        // levels up. With Offset 1 the result is "Generate(<leaves>,
                        // {dim.CurrentMember.Parent})". Zero or a negative offset writes the leaf
                        // descendants themselves.
                        if (mem.Offset.Value > 0)
                        {
                            MemberSelection ms = new MemberSelection(mem.Item, MemberSelectionType.LowestDescendants, 0);
                            sbMdx.Append(strSep + "Generate(");
                            AppendSelectionMdx(sbMdx, dim, ms, "", un);
                            sbMdx.Append(", {" + dim.UniqueName + ".CurrentMember" + ".Parent".Repeat(mem.Offset.Value) + "}");
                            sbMdx.Append(")");
                        }
                        else
                        {
                            MemberSelection ms = new MemberSelection(mem.Item, MemberSelectionType.LowestDescendants, 0);
                            AppendSelectionMdx(sbMdx, dim, ms, strSep, un);
                        }
                    }
                    break;
                default:
                    throw new System.ArgumentException();
            }
        }

        private void AppendKpiMdx(System.Text.StringBuilder sb, Kpi item)
        {

            string sKpiUniqueName = m_Query.GetKpiUniqueName(item);

            sb.Append(sKpiUniqueName);
        }


        // NOTE - This function should only be used around axis and slicer situations
        // If using within a set - use DefaultMember
        protected string GetCurrentMemberMdx(Dimension dim)
        {
            if (m_Query.ServerType == ServerTypes.AS2008 && Axis.QueryAxes.Contains(m_Query.State.Writing.Axis))
            {
                Dimension originalDimension = m_Query.Report.FindDimension(dim.UniqueName);
                if (originalDimension != dim)
                {
                    // If the Dax is on the axis, then there *could* have been a slice and the slice dimension could have been modified

                    string dma = m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, originalDimension.UniqueName, "DEFAULT_MEMBER");
                    switch (originalDimension.Dimensions.Axis.ID)
                    {
                        case Axes.Filters:
                            return dma;
                        case Axes.Unused:
                        {
                            if (originalDimension.FindAllSetsRecursive(s => true).Count() == 0)
                            {
                                // && binds tighter than ||, so this means no member sets, or
                                // exactly one member set with no selections.
                                if (originalDimension.MemberSets.Count == 0 || originalDimension.MemberSets.Count == 1 && originalDimension.MemberSelections.Count == 0)
                                {
                                    return dma;
                                }
                                if (originalDimension.MemberSelections.Count == 1 && originalDimension.MemberSelections[0].SelectionType == MemberSelectionType.Member)
                                {
                                    Member m = originalDimension.MemberSelections[0].Item as Member;
                                    if (m != null) return m.UniqueName;
                                    if(originalDimension.MemberSelections[0].Item is DefaultMember) return dma;
                                    if (originalDimension.MemberSelections[0].Item is CustomSelectionItem)
                                    {
                                        IList<string> customSelections = m_Query.GetSelectionUniqueNames(originalDimension, originalDimension.MemberSelections[0], false);
                                        if (customSelections.Count == 0) return dma;
                                        // A custom selection that resolves to more than one name
                                        // falls through to CurrentMember.
                                        if (customSelections.Count == 1) return customSelections[0]; 
                                    }
                                }
                            }
                            break;
                            }
                    }
                }
            }
            return dim.UniqueName + ".CurrentMember";
        }

        // Use this if you want the Default Member for inside a set - of if you want ANY MEMBER regardless of context
        // If in doubt - and NOT in a set - and you want context specific - used the function above!
        protected string GetDefaultMemberMdx(Dimension dim)
        {
            // Uses the dimension's unique name as the hierarchy name.
            return GetDefaultMemberMdx(dim.UniqueName);
        }
        protected string GetDefaultMemberMdx(string hierarchyUniqueName)
        {
            bool bUseDefaultMemberWithProceduralTemplate = false;

            // For these Analysis Services server types the DEFAULT_MEMBER property is resolved
            // from metadata into a concrete member expression. Other servers get
            // "[Geo].[City].DefaultMember" style text that the server evaluates itself.
            if (m_Query.ServerType == ServerTypes.AS2005 ||
                m_Query.ServerType == ServerTypes.AS2008 ||
                m_Query.ServerType == ServerTypes.MSAS2012 ||
                m_Query.ServerType == ServerTypes.MSAS2016)
                bUseDefaultMemberWithProceduralTemplate = true;

            if (bUseDefaultMemberWithProceduralTemplate)
            {
                return m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, hierarchyUniqueName, "DEFAULT_MEMBER");
            }
            else
            {
                return hierarchyUniqueName + ".DefaultMember";
            }
        }
    }
}
