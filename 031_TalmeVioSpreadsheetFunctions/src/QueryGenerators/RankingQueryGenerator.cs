/*
 * Turns a RankingQuery into a Report for the data engine. BuildReport starts from a new report for
 * the connection and adds the WITH definitions. It places the measure on the page axis and the
 * rank hierarchy on rows with its selection, then attaches a top or bottom ranking as a set
 * function, optionally wrapped in a filter on the measure. Finally, it places each query hierarchy
 * on the column axis with its member, using a matching calculated member or set where one exists.
 * GetMeasureSelection and AddRankingSelection are virtual hooks for subclasses, and Report is only
 * filled in by BuildReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.QueryGenerators
{
    /// <summary>
    /// Query generator for Ranking Queries
    /// </summary>
    public class RankingQueryGenerator
    {
        /// <summary>
        /// The engine, connection, query and name fixer are supplied once by the constructor. They
        /// are protected so that subclasses overriding the hooks can use them.
        /// </summary>
        protected DataEngine _de;
        protected Connection _conn;
        protected RankingQuery _query;
        protected IHierarchyNameFixer _hierNameFixer;

        /// <summary>
        /// Null until BuildReport runs; each call replaces it with a new report.
        /// </summary>
        public Report Report { get; private set; }

        public RankingQueryGenerator(DataEngine de, Connection conn, RankingQuery query, IHierarchyNameFixer hierNameFixer)
        {
            _de = de;
            _conn = conn;
            _query = query;
            _hierNameFixer = hierNameFixer;
        }

        public void BuildReport(IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures)
        {
            // The report must exist before the hooks run, because GetMeasureSelection reads
            // Report.MeasuresHierarchyUniqueName.
            Report = _de.BuildReport(_conn, false);
            AddWithDeclarations(Report, WithMembersByHier);

            // Determine measures from rank measure
            string fixedHierarchyName = _de.FixHierarchyName(_conn, _query.RankHierarchy);

            Dimension measuresDim = Report.MeasuresDimension;
            Dimension rankingDim = Report.FindDimension(fixedHierarchyName);

            // Measures go to the page axis and the ranked hierarchy to rows, which leaves the
            // column axis for the query's hierarchies added at the end.
            measuresDim.Move(Axes.Pages);
            rankingDim.Move(Axes.Rows);

            List<WithMember> measWiths;
            // The measures hierarchy's with members are looked up by the measures dimension's
            // unique name. When there is no entry, TryGetValue leaves measWiths null, which
            // behaves the same as a null dictionary.
            if (WithMembersByHier == null)
                measWiths = null;
            else
                WithMembersByHier.TryGetValue(measuresDim.UniqueName, out measWiths);

            MemberSelection measureSelection = GetMeasureSelection(CalcMeasures, measWiths);
            measuresDim.MemberSelections.Add(measureSelection);

            AddRankingSelection(rankingDim);

            
            //Create hierarchy for ranking measures
            Dimension rankingMeasureDim = _de.InitDimension(_conn, Report.MeasuresHierarchyUniqueName);
            // The same measure selection also goes into this separate measures dimension. That
            // dimension becomes the ranking function's slice.
            rankingMeasureDim.MemberSelections.Add(measureSelection);

            //Create SetFunction to Rank the query
            SetFunction rankingOrfilterFunc;
            Ranking rankFunction = new Ranking();
            // RankingType is read as bits. When bit 1 is clear the ranking is top, and when it is
            // set the ranking is bottom. For example, RankingType 5 (binary 101) gives a bottom
            // ranking with the UseValue filter.
            rankFunction.IsTop = new BoolVariable((_query.RankingType & 1) == 0);
            rankFunction.Count = new IntVariable(_query.RankCount);
            rankFunction.Slice.Add(rankingMeasureDim);
            rankFunction.CombinationMode = SetFunctionCombinationModes.Intersection;


            // Bits 2 and 4 wrap the ranking in a filter that compares the measure as greater than
            // 0. Both bits choose UseValueAndNull, bit 2 alone chooses UseValueOrNull, and bit 4
            // alone chooses UseValue. For example, RankingType 6 gives a top ranking with
            // UseValueAndNull.
            if ((_query.RankingType & 2) == 2 || (_query.RankingType & 4) == 4)
            {
                Filter filter = new Filter();
                filter.LeftDimensions.Add(rankingMeasureDim);
                filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.GreaterThan);
                filter.CombinationMode = SetFunctionCombinationModes.Intersection;

                filter.Value = new DoubleVariable(0);

                if ((_query.RankingType & 2) == 2 && (_query.RankingType & 4) == 4)
                {
                    filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValueAndNull;
                }
                else if((_query.RankingType & 2) == 2)
                {
                    filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValueOrNull;
                }
                else
                {
                    filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValue;
                }

                // The ranking becomes the filter's inner set function, so the filter is the one
                // attached to the hierarchy.
                filter.SetFunctions.Add(rankFunction);
                rankingOrfilterFunc = filter;
            }
            else
            {
                rankingOrfilterFunc = rankFunction;
            }

            //Add SetFunction to dimension

            var dim = (DatabaseCapabilities.Enabled(_de, _conn, DatabaseCapabilities.Capabilities.SetFunctionsOnDimension)) ? rankingDim.SetFunctions : rankingDim.Dimensions.Axis.SetFunctions;
            dim.Add(rankingOrfilterFunc);

            //Add Dimensions
            string[] fixedHiers = _hierNameFixer.FixHierNames(_conn, _query.Hierarchies);

            var axisCol = Report.Axes[Axes.Columns].Dimensions;

            for (int i = 0; i < _query.Members.Length; i++)
            {
                // Get the hierarchy
                string hier = fixedHiers[i];

                // Get the axes dimension
                Dimension dim2 = axisCol[hier];

                // If we don't have it yet then find the hierarchy definition from the database and add it
                if (dim2 == null)
                {
                    // A hierarchy that appears more than once in the query reuses the dimension
                    // added the first time, so it collects several member selections.
                    dim2 = _de.InitDimension(_conn, hier);
                    axisCol.Add(dim2);
                }

                // See if we have a calc member for this
                List<WithMember> withMembers;
                bool wasWithMember = false;
                if (WithMembersByHier != null && WithMembersByHier.TryGetValue(hier, out withMembers))
                {
                    foreach (WithMember withMember in withMembers)
                    {
                        // The break means only the first with member whose unique name equals the
                        // query member is used.
                        if (withMember.UniqueName == _query.Members[i])
                        {
                            // A with member that carries MemberUniqueNames is treated as a set,
                            // and each listed name becomes its own member selection.
                            if (withMember.MemberUniqueNames != null)
                            {
                                // This is a WITH set, instead of a wm
                                foreach (string mun in withMember.MemberUniqueNames)
                                {
                                    CreateMemberSelection(dim2, mun);
                                }
                            }
                            else if (!string.IsNullOrEmpty(withMember.Mdx))
                            {
                                ServerCalculatedMember cmem = new ServerCalculatedMember();
                                // A new GUID gives each use its own calculated-member name within
                                // the hierarchy, and the with member's MDX becomes its expression.
                                cmem.UniqueName = _de.FixMemberName(_conn, Guid.NewGuid().ToString(), hier);
                                cmem.Mdx = withMember.Mdx;

                                dim2.MemberSelections.Add(new MemberSelection(cmem, MemberSelectionType.Member, 0));
                            }

                            // A matching with member that has neither names nor MDX still counts
                            // as handled, so nothing is added for that position.
                            wasWithMember = true;
                            break;
                        }
                    }
                }

                if (!wasWithMember)
                {
                    CreateMemberSelection(dim2, _query.Members[i]);
                }
            }
        }

        // Add With declarations if we have one
        private void AddWithDeclarations(Report rep, IDictionary<string, List<WithMember>> WithMembersByHier)
        {
            // With no dictionary, nothing is declared at all, including the query's own
            // MdxColonWithMembers.
            if (WithMembersByHier == null)
                return;

            List<string> withs = new List<string>();
            withs.AddRange(_query.MdxColonWithMembers.Select(x => _de.CreateWithColonExpression(rep.Connection, x)));

            foreach (KeyValuePair<string, List<WithMember>> hierMember in WithMembersByHier)
            {
                foreach (WithMember withMember in hierMember.Value)
                {
                    // IsDax takes precedence over IsSet. A DAX member is built from its caption
                    // and expression, a set member becomes an MDX set, and any other member
                    // becomes an MDX member.
                    string member = withMember.IsDax ? _de.CreateDaxColonMeasure(rep.Connection, withMember.Caption, withMember.Mdx) : withMember.IsSet ? _de.CreateMdxColonSet(rep.Connection, withMember.Mdx, withMember.UniqueName) : _de.CreateMdxColonMember(rep.Connection, withMember.Mdx, withMember.UniqueName);
                    withs.Add(member);
                }
            }

            // MdxColonDefinitions is assigned only when at least one definition was built.
            if (withs.Count > 0)
            {
                rep.MdxColonDefinitions = new StringArrayVariable(withs.ToArray());
            }
        }

        protected virtual MemberSelection GetMeasureSelection(IDictionary<string, CalcMemberFunctionBase> CalcMeasures, List<WithMember> WithMembers)
        {
            // A measure defined as a with member exists only inside the query, so it is referenced
            // by its raw unique name instead of being initialised from the database.
            if (WithMembers != null && WithMembers.Any(wm => wm.UniqueName == _query.Measure))
            {
                Member mem = new Member();
                mem.UniqueName = _query.Measure;
                return new MemberSelection(mem, MemberSelectionType.Member, 0);
            }
            else
            {
                //Get the Measures dimension selection
                string fixedMemberName = _de.FixMemberName(_conn, _query.Measure, Report.MeasuresHierarchyUniqueName);
                return new MemberSelection(_de.InitMember(_conn, fixedMemberName), MemberSelectionType.Member, 0);
            }
        }

        /// <summary>
        /// Builds a bare member that has only a unique name; it is not looked up in the database
        /// here.
        /// </summary>
        protected static void CreateMemberSelection(Dimension dim, string un)
        {
            Member m1 = new Member();
            m1.UniqueName = un;
            MemberSelection t1 = new MemberSelection(m1, MemberSelectionType.Member, 0);
            dim.MemberSelections.Add(t1);
        }

        protected virtual void AddRankingSelection(Dimension dim)
        {
            // Only one source is used, in this priority: the MDX override, then the XML override,
            // then the query's own selections.
            if (!string.IsNullOrEmpty(_query.SelectionMdxOverride))
            {
                // Use the MDX override.
                dim.MdxOverride = _query.SelectionMdxOverride;
                dim.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
                return;
            }
            else if (!string.IsNullOrEmpty(_query.SelectionXmlOverride))
            {
                // Use the XML override.
                MemberSelectionCollection sel = new MemberSelectionCollection("selections");
                // The XML is loaded inside the custom unknown-element reader scope, and the
                // dimension is rebuilt from the database before that scope ends.
                using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
                {
                    dim.MemberSelections.Xml = _query.SelectionXmlOverride;
                    _de.RebuildDimension(_conn, dim);
                }
            }
            else
            {
                dim.MemberSelections.AddRange(_query.Selections);
            }
        }
    }
}
