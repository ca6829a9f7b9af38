/*
 * Turns member selections on one hierarchy into spreadsheet cell contents: either literal captions
 * prefixed with an apostrophe, or add-in formulas naming the connection, the hierarchy and the
 * members. Selections are first expanded by running a fresh report through the data engine with
 * them on the column axis. Tabular aggregate measures are then swapped for DAX text that the
 * engine builds. Output is either one combined cell or one string per member for filling down.
 * Static helpers turn single selection items into formula arguments or variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Readers;
using DE = TalmeVio.Data.DataEngine;
using SC = TalmeVio.Data.ReportDefinition.SelectionItem;
using TalmeVio.Model;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using static TalmeVio.Model.Workbook.ArgumentSnifferInfo;

namespace TalmeVio.View.Formulae
{
    public class MemberLookupSerialiser
    {
        private DataEngine _dataEngine;
        private Connection _connection;

        public MemberLookupSerialiser(DataEngine dataEngine, Connection connection)
        {
            _dataEngine = dataEngine;
            _connection = connection;
        }

        /// <summary>
        /// Wraps the hierarchy name in a StringVariable, so the same text both finds the dimension
        /// and becomes the formula argument.
        /// </summary>
        public IEnumerable<string> GenerateMemberFormulae(string hierarchy, IEnumerable<MemberSelection> members, bool insertAsText, bool singleCell, FormulaSniffingTypes formulaType, List<string> additionalArguments)
        {
            return GenerateMemberFormulae(hierarchy, new StringVariable(hierarchy), members, insertAsText, singleCell, formulaType, additionalArguments);
        }

        /// <summary>
        /// Iterator method, so nothing runs until the caller enumerates it. It yields nothing if
        /// the engine, connection, hierarchy or members are missing, or if resolution fails.
        /// hierarchyUniqueName locates the dimension in the query, while hierarchy supplies the
        /// formula argument, which may be a cell reference.
        /// </summary>
        public IEnumerable<string> GenerateMemberFormulae(string hierarchyUniqueName, IVariable<string> hierarchy, IEnumerable<MemberSelection> members, bool insertAsText, bool singleCell, FormulaSniffingTypes formulaType, List<string> additionalArguments)
        {
            if (_dataEngine == null || _connection == null || hierarchy == null)
                yield break;

            // Materialised because members is enumerated several times below, by Any, All and
            // again in the query.
            members = members?.ToArray();

            if (members == null || members.Any() == false)
                yield break;

            // Try to resolve the members
            // Stop if we could not resolve all members
            //
            IEnumerable<string> resolvedMembers;
            if (!TryResolveMembers(hierarchyUniqueName, members, insertAsText, out resolvedMembers))
                yield break;

            string hierarchyString = hierarchy.GenerateArgumentForFormula();

            // SingleCell, Csv list of members
            if (singleCell)
            {
                if (insertAsText)
                {
                    // The leading apostrophe makes the spreadsheet keep the cell as text. For
                    // example, captions A and B give "'A, B".
                    yield return "'" + string.Join(", ", resolvedMembers.Select(member => GenerateMemberText(member)));
                }
                else
                {
                    // One formula carries every resolved member.
                    yield return GenerateMemberFormulae(formulaType, hierarchyString, resolvedMembers, additionalArguments);
                }
            }
            // Fill Down, one member per cell
            else
            {
                // Each resolved member gets its own string, in query order.
                foreach (string resolvedMember in resolvedMembers)
                {
                    if (insertAsText)
                    {
                        yield return "'" + GenerateMemberText(resolvedMember);
                    }
                    else
                    {
                        yield return GenerateMemberFormulae(formulaType, hierarchyString, new string[] { resolvedMember }, additionalArguments);
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the resolved text itself when the caption lookup throws a
        /// MetadataException, so one bad member does not stop the whole insert.
        /// </summary>
        private string GenerateMemberText(string member)
        {
            try
            {
                return _dataEngine.GetMemberProp(_connection, member, "MEMBER_CAPTION");
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                // We can get a MetadataException if something went wrong getting the captions
                // This is not fatal, we will fall back to using the unique name
                return member;
            }
        }

        /// <summary>
        /// Chooses the add-in function and how the members become arguments. Only XL3Member passes
        /// each member as a separate converted argument, and Take(28) keeps just the first 28.
        /// XL3MemberLookup and XL3FlexMember pack all members into one quoted string and accept
        /// extra arguments.
        /// </summary>
        private string GenerateMemberFormulae(FormulaSniffingTypes formulaType, string hierarchyString, IEnumerable<string> members, List<string> additionalArguments)
        {
            string functionName;
            string memberList;
            string additionalArgumentsList;

            switch (formulaType)
            {
                case FormulaSniffingTypes.XL3Member:
                    {
                        functionName = "XL3Member";

                        memberList = string.Join(", ", members.Select(m => SpreadsheetCommon.MakeStringForFormulaFromQuotedString(m)).Take(28));
                        additionalArgumentsList = null;
                    }
                    break;

                case FormulaSniffingTypes.XL3MemberLookup:
                    {
                        functionName = "XL3MemberLookup";

                        memberList = MakeCommaSeparatedMemberList(members);
                        memberList = SpreadsheetCommon.MakeStringForFormulaFromQuotedString(memberList);

                        additionalArgumentsList = MakeAdditionalArgumentsList(additionalArguments);
                    }
                    break;

                case FormulaSniffingTypes.XL3FlexMember:
                    {
                        functionName = "XL3FlexMember";
 
                        memberList = MakeCommaSeparatedMemberList(members);
                        memberList = SpreadsheetCommon.MakeStringForFormulaFromQuotedString(memberList);

                        additionalArgumentsList = MakeAdditionalArgumentsList(additionalArguments);
                    }
                    break;

                default:
                    // Any other formula type throws rather than returning an empty formula.
                    throw new InvalidEnumArgumentException(nameof(formulaType), (int)formulaType, typeof(FormulaSniffingTypes));
            }

            // A null or empty extra-argument list gives the four-argument form, for example
            // =XL3MemberLookup(3, hier, "[A], [B]").
            if (string.IsNullOrEmpty(additionalArgumentsList))
            {
                return string.Format("={0}({1}, {2}, {3})", functionName, _connection.Id, hierarchyString, memberList);
            }
            else
            {
                return string.Format("={0}({1}, {2}, {3}, {4})", functionName, _connection.Id, hierarchyString, memberList, additionalArgumentsList);
            }
        }

        private static string MakeCommaSeparatedMemberList(IEnumerable<string> members)
        {
            // Trim strips the quotes that TryResolveMembers adds around each member. For example,
            // "[A]" and "[B]" become the single argument "[A], [B]".
            return "\"" + string.Join(", ", members.Select(m => m.Trim('"'))) + "\"";
        }

        private static string MakeAdditionalArgumentsList(IEnumerable<string> additionalArguments)
        {
            // Returning null selects the four-argument formula form. An empty list yields an empty
            // string, which has the same effect.
            if (additionalArguments == null)
                return null;

            return string.Join(", ", additionalArguments);
        }

        /// <summary>
        /// Returns false, with resolvedMembers null, when there is nothing to resolve or the query
        /// returns no column members. Results are unique names, or DAX text for aggregate measures.
        /// Each one is wrapped in double quotes only when formulas will be built.
        /// </summary>
        private bool TryResolveMembers(string hierarchy, IEnumerable<MemberSelection> members, bool insertAsText, out IEnumerable<string> resolvedMembers)
        {
            if (!members.Any())
            {
                resolvedMembers = null;
                return false;
            }

            // Quick route out if we have one or more ranges and don't want to insert text
            //
            if (insertAsText == false && members.All(ms => ms.Item is RangeSelectionItem && ms.SelectionType == MemberSelectionType.Include))
            {
                resolvedMembers = members.Select(ms => (ms.Item as RangeSelectionItem).Range.AddressForFormula);
                return true;
            }

            var memberInfoReader = ExpandSelections(hierarchy, members);

            List<MemberInfoList> memberInfo;
            // Only the first MemberInfoList on the column axis is used, since ExpandSelections
            // puts the hierarchy there.
            if (memberInfoReader.AxisMembers.TryGetValue(Axes.Columns, out memberInfo) && memberInfo.Any())
            {
                var aggMemLookup = GetCalculations(members);

                resolvedMembers = memberInfo[0].Select(x => GetMemberArgText(x, aggMemLookup));

                if (!insertAsText)
                {
                    // Wrap each member in quotes so that they can be passed to the addin function
                    resolvedMembers = resolvedMembers.Select(mem => "\"" + mem + "\"");
                }

                // Materialised so the caption or formula steps do not re-run the lookup, and so
                // Any checks the final values.
                resolvedMembers = resolvedMembers.ToArray();

                return resolvedMembers.Any();
            }
            else
            {
                resolvedMembers = null;
                return false;
            }
        }

        /// <summary>
        /// The lookup is keyed by unique name, so a member matching an aggregate measure's unique
        /// name is emitted as its DAX definition.
        /// </summary>
        private string GetMemberArgText(MemberInfo info, Dictionary<string, string> aggMemLookup)
        {
            string calc;
            if (aggMemLookup.TryGetValue(info.UniqueName, out calc))
                // Return the calc code (DAX or MDX) not the address
                return calc;
            else
                // No calculation, return the unique name
                return info.UniqueName;
        }

        private Dictionary<string, string> GetCalculations(IEnumerable<MemberSelection> members)
        {
            return GetCalculations(_dataEngine, _connection, members);
        }

        /// <summary>
        /// Collects selections from every query axis of the report, then through every dimension
        /// and member set.
        /// </summary>
        public static Dictionary<string, string> GetCalculations(DataEngine de, Connection conn, Report rep)
        {
            var selections =
                from ax in Axis.QueryAxes
                from dim in rep.Axes[ax].Dimensions
                from set in dim.MemberSets
                from sel in set.MemberSelections
                select sel;
            return GetCalculations(de, conn, selections);
        }

        /// <summary>
        /// Same as the report overload, limited to the dimensions of one axis.
        /// </summary>
        public static Dictionary<string, string> GetCalculations(DataEngine de, Connection conn, Axis ax)
        {
            var selections =
                from dim in ax.Dimensions
                from set in dim.MemberSets
                from sel in set.MemberSelections
                select sel;
            return GetCalculations(de, conn, selections);
        }
        /// <summary>
        /// Same as the report overload, limited to the member sets of one dimension.
        /// </summary>
        public static Dictionary<string, string> GetCalculations(DataEngine de, Connection conn, Dimension dim)
        {
            var selections =
                from set in dim.MemberSets
                from sel in set.MemberSelections
                select sel;
            return GetCalculations(de, conn, selections);
        }

        /// <summary>
        /// Only TabularAggregateMeasure items enter the dictionary. Each value is the engine's
        /// command text for the measure, wrapped by CreateDaxColonMeasure with its caption.
        /// ToDictionary throws if two measures share a unique name.
        /// </summary>
        public static Dictionary<string, string> GetCalculations(DataEngine de, Connection conn, IEnumerable<MemberSelection> members)
        {
            return members.Where(sel => sel.Item is TabularAggregateMeasure)
                    .Select(sel => sel.Item as TabularAggregateMeasure)
                    .ToDictionary(x => x.UniqueName,
                                    x =>
                                    {
                                        var queryText = de.GetCommandText(conn, x);
                                        return de.CreateDaxColonMeasure(conn, x.Caption, queryText);
                                    });
        }

        /// <summary>
        /// Get a variable with a string value
        /// If the selectionItem refers to a cell reference, eg  A1,  then a range variable is returned
        /// </summary>
        public static IVariable<string> GetVariableForFormula(DataEngine de, Connection conn, SC sel)
        {
            // A range item yields a variable bound to its range. Anything else yields unquoted
            // text, because quoteString is false here.
            if (sel is RangeSelectionItem rangeSelectionItem)
            {
                return new StringRangeVariable(rangeSelectionItem.Range);
            }
            else
            {
                return new StringVariable(GetValueForFormula(de, conn, sel, false));
            }
        }

        /// <summary>
        /// Same as the variable path, but the text is quoted through MakeStringForFormula so it can
        /// go straight into a formula. Range addresses stay unquoted.
        /// </summary>
        public static string GetValueForFormula(DataEngine de, Connection conn, SC sel)
        {
            return GetValueForFormula(de, conn, sel, true);
        }

        static string GetValueForFormula(DataEngine de, Connection conn, SC sel, bool quoteString)
        {
            if (sel is RangeSelectionItem rangeSelectionItem)
            {
                return rangeSelectionItem.Address;
            }

            string memberText;

            if (sel is TabularAggregateMeasure measure)
            {
                var queryText = de.GetCommandText(conn, measure);
                memberText = de.CreateDaxColonMeasure(conn, sel.Caption, queryText);
            }
            else
            {
                // A null selection gives an empty string instead of throwing.
                memberText = sel?.UniqueName ?? string.Empty;
            }
            
            if (quoteString)
                memberText = SpreadsheetCommon.MakeStringForFormula(memberText);
            return memberText;

        }

        /// <summary>
        /// Builds a new report for the connection, moves the hierarchy's dimension to the columns
        /// axis, then adds the selections. The MemberInfoReader therefore collects the expanded
        /// members under Axes.Columns, where TryResolveMembers looks for them.
        /// </summary>
        private MemberInfoReader ExpandSelections(string hierarchy, IEnumerable<MemberSelection> members)
        {
            // Fetch all members by adding our members to a fresh report on the column axis

            var report = _dataEngine.BuildReport(_connection, false);
            var dim = report.FindDimension(hierarchy);
            dim.Move(Axes.Columns);
            dim.MemberSelections.AddRange(members);

            var memberInfoReader = new MemberInfoReader();
            _dataEngine.ExecuteQueryReader(report, memberInfoReader);
            return memberInfoReader;
        }
    }
}
