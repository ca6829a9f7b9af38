using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A set function for filtering on a <see cref="Search"/>, upon which it is
    /// based.
    /// </summary>
    internal class SearchFunction : MdxSetFunction
    {
        /// <summary>
        /// Initializes a new <see cref="SearchFunction"/> instance with the specified
        /// <see cref="Query"/>, <see cref="Dimension"/> and <see cref="Search"/>.
        /// </summary>
        /// <param name="query">
        /// The <see cref="Query"/> for which to generate MDX.
        /// </param>
        /// <param name="hierarchy">
        /// The <see cref="Dimension"/> the <see cref="Search"/> will be applied to.
        /// </param>
        /// <param name="search">
        /// The <see cref="Search"/> definition.
        /// </param>
        internal SearchFunction(Query query, Dimension hierarchy, Search search)
            : base(query)
        {
            Hierarchy = hierarchy;
            Search = search;
        }

        /// <summary>
        /// Gets the <see cref="Search"/> definition.
        /// </summary>
        internal Search Search { get; }

        /// <summary>
        /// Gets the <see cref="Dimension"/> for this instance.
        /// </summary>
        internal Dimension Hierarchy { get; }

        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            // Check if we can use the new syntax: Texts to encode multiple expressions combined with and / or.
            if (m_Query.DataEngine.UseTabularTranslation(m_Query.Report.Connection) &&
                new TabularTranslationResolver(m_Query.DataEngine, m_Query.Report.Connection, m_Query.DataEngine.Aliases)
                    .TryConvertSearch(Hierarchy.UniqueName, Search, out var searches))
            {
                new SearchMultipleCriteriaFunction(m_Query, Hierarchy, searches) { InnerSet = InnerSet }.WriteMdx(sbMdx);
                return;
            }

            var conditions = GetConditions();
            // No conditions means no filtering: the inner set is written as is.
            if (conditions.Count == 0)
            {
                InnerSet.WriteMdx(sbMdx);
                return;
            }

            AddSearchStartClause(sbMdx, conditions);
            InnerSet.WriteMdx(sbMdx);
            AddSearchEndClause(sbMdx, conditions);
        }

        /// <summary>
        /// Calculated members are added only for system properties, as requested, and when the
        /// provider supports it.
        /// </summary>
        internal bool AddCalculatedMembers =>
            Search.AddCalculatedMembers
            && m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "ADDCALCULATEDMEMBERS")
            && MemberProperty.IsSystemProperty(Search.Property);

        /// <summary>
        /// Non-system properties always strip calculated members when the provider supports it,
        /// regardless of the search setting.
        /// </summary>
        internal bool StripCalculatedMembers =>
            m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "ADDCALCULATEDMEMBERS")
            && !MemberProperty.IsSystemProperty(Search.Property);

        private void AddSearchStartClause(StringBuilder sbMdx, List<string> conditions)
        {
            // With boolean logic all conditions go into one Filter joined by AND; otherwise one
            // Filter is nested per condition.
            if (m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "BOOLEAN_LOGIC"))
            {
                sbMdx.Append(" Filter ( ");
            }
            else
            {
                // Opens one Filter per condition; AddSearchEndClause closes them in the same
                // order.
                sbMdx.Append(" Filter ( ".Repeat(conditions.Count));
            }

            // Strip takes priority: the two wrappers are never both written.
            if (StripCalculatedMembers)
            {
                sbMdx.Append(" StripCalculatedMembers ( ");
            }
            else if (AddCalculatedMembers)
            {
                sbMdx.Append(" AddCalculatedMembers ( ");
            }
        }

        private void AddSearchEndClause(StringBuilder sbMdx, List<string> conditions)
        {
            // Must match the wrapper opened in AddSearchStartClause, otherwise the parentheses
            // would be unbalanced.
            if (StripCalculatedMembers || AddCalculatedMembers)
            {
                sbMdx.Append(" ) ");
            }

            if (m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "BOOLEAN_LOGIC"))
            {
                sbMdx.Append(", ");
                var combinator = "";
                foreach (var c in conditions)
                {
                    sbMdx.Append(combinator + c);
                    combinator = " AND ";
                }

                sbMdx.Append(" ) ");
            }
            else
            {
                foreach (var c in conditions)
                {
                    // Innermost Filter gets the first condition, each outer one the next, so the
                    // conditions apply as an AND chain.
                    sbMdx.Append(", " + c + " ) ");
                }
            }
        }

        /// <summary>
        /// Writes the MDX to generate a filter condition for search text,
        /// then potentially writes conditions for restricting results to a particular
        /// level or levels.
        /// </summary>
        internal List<string> GetConditions()
        {
            var conditions = new List<string>();

            // Filter according to the search string combining conditions according
            // to the NOT property
            var textCondition = GetTextConditionMdx();
            if (textCondition != null)
            {
                conditions.Add(textCondition);
            }

            // IS filter for restricting to specified levels if some but not all levels are 
            // are included in search (empty means all)
            if (!MemberProperty.IsSystemProperty(Search.Property))
            {
                // Level restriction applies only to non-system properties, which may exist on just
                // some levels.
                var levels = LevelsForProperty(Hierarchy.UniqueName, Search.Property);
                var levelCount =
                    int.Parse(m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, Hierarchy.UniqueName, "XL3_LEVEL_COUNT"), CultureInfo.InvariantCulture);

                // Skipped when no levels are listed or all levels have the property, since both
                // mean every level.
                if (levels.Count > 0 && levels.Count < levelCount)
                {
                    string levelMdx = "(";
                    string combinator = "";
                    foreach (var level in levels)
                    {
                        levelMdx += combinator + GetLevelCheckMdx(Hierarchy, level);
                        combinator = " OR ";
                    }

                    levelMdx += ")";
                    // Placed first so the level test comes ahead of the text test on the property.
                    conditions.Insert(0, levelMdx);
                }
            }

            // Greater than, less than filter for restricting to minimum and maximum levels if one or both
            // ends are specified
            if (!string.IsNullOrEmpty(Search.MinimumLevel) && Search.MinimumLevel == Search.MaximumLevel)
            {
                conditions.Add(GetLevelClause(Search.MinimumLevel, ComparisonOperators.EqualTo));
            }
            else
            {
                if (!string.IsNullOrEmpty(Search.MinimumLevel))
                {
                    conditions.Add(GetLevelClause(Search.MinimumLevel, ComparisonOperators.GreaterThanOrEqualTo));
                }

                if (!string.IsNullOrEmpty(Search.MaximumLevel))
                {
                    conditions.Add(GetLevelClause(Search.MaximumLevel, ComparisonOperators.LessThanOrEqualTo));
                }
            }

            return conditions;
        }

        private string GetTextConditionMdx()
        {
            // "normal" search with only one term
            if (Search.Texts == null)
            {
                var text = Search.Text.Value;
                return GetTextConditionMdx(text);
            }
            
            // Multiple search terms
            bool textFound = false;
            bool validTextFound = false;

            // Wraps the conditions in parentheses, otherwise conditions combined by + and like
            // (a = "a1" OR b = "b1") AND (a = "a2" or b = "b2") would be flattened to (a = "a1") OR (b = "b1" AND a = "a2") ...
            var sb = new StringBuilder();
            sb.Append("(");
            string combinator = "";
            foreach (var text in Search.Texts.Value)
            {
                // Set for any entry, even null or empty, so an all-blank list still yields a
                // condition.
                textFound = true; // found at least one non null string

                if (!text.IsNullOrEmpty())
                {
                    var condition = GetTextConditionMdx(text);
                    sb.Append(combinator + condition);
                    combinator = Search.TextsCombinator == LogicalTypes.And ? " AND " : " OR ";
                    validTextFound = true; // found a condition considered "valid", not null / and / or or an empty string
                }
            }

            // An empty Texts list gives no text condition at all.
            if (!textFound)
            {
                return null; // Do not put an empty pair of parentheses in the string (the slice may be empty on a search)
            }

            if (!validTextFound) // e.g "" exists, but no "real" caption
            {
                // Only blank entries were found, so the group matches empty values, e.g.
                // "(IsEmpty(...))".
                sb.Append(GetTextConditionMdx((string)null)); // Get condition as it is "normal" search with empty string
            }
            
            sb.Append(")");
            return sb.ToString();
        }

        private string GetTextConditionMdx(string SearchFor)
        {
            if (!TryConvertPropertyToIntrinsicProperty(Search.Property, out string property))
            {
                // Use standard member properties
                property = m_Query.GetProperty(Search.Property);
            }
            var searchIn = Hierarchy.UniqueName + ".CurrentMember." + property;
            return GetTextConditionMdx(searchIn, SearchFor);
        }

        internal string GetTextConditionMdx(string searchInExpression, string SearchFor)
        {
            // Length is taken before quoting, so Left/Right compare the raw text length; null and
            // empty give 0.
            var searchLength = string.IsNullOrEmpty(SearchFor) ? 0 : SearchFor.Length;
            if (SearchFor == null)
            {
                // Null becomes the bare NULL token, which CompareStrings turns into IsEmpty.
                SearchFor = "NULL";
            }
            else
            {
                SearchFor = MdxGenerator.QuoteString(SearchFor);
            }

            string text;

            // Also true for string types that have been inverted (i.e. NOT operator) with action set to exclude
            var invert = false;

            switch (Search.SearchStringType)
            {
                case SearchStringTypes.Contains:
                    string caseSensitive;

                    // The extra InStr argument is written only for providers that accept it: 1
                    // ignores case, 0 matches case.
                    if (m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "InstrCompareArg"))
                    {
                        switch (Search.CaseSensitivity)
                        {
                            case CaseSensitivities.Insensitive:
                                caseSensitive = ", 1";
                                break;
                            case CaseSensitivities.Sensitive:
                                caseSensitive = ", 0";
                                break;
                            case CaseSensitivities.Database:
                                caseSensitive = "";
                                break;
                            default:
                                throw new System.NotImplementedException();
                        }
                    }
                    else
                    {
                        caseSensitive = "";
                    }

                    text = "InStr(1, " + searchInExpression + ", " + SearchFor + caseSensitive + ") > 0";
                    break;
                case SearchStringTypes.StartsWith:
                    text = CompareStrings("Left(" + searchInExpression + ", " + searchLength.ToString(CultureInfo.InvariantCulture) + ")", SearchFor);
                    break;
                case SearchStringTypes.EndsWith:
                    text = CompareStrings("Right(" + searchInExpression + ", " + searchLength.ToString(CultureInfo.InvariantCulture) + ")", SearchFor);
                    break;
                // The negated types reuse their positive case and set invert, so each result is
                // wrapped in Not.
                case SearchStringTypes.NotExact:
                    invert = true;
                    goto default;
                case SearchStringTypes.NotContains:
                    invert = true;
                    goto case SearchStringTypes.Contains;
                case SearchStringTypes.NotStartsWith:
                    invert = true;
                    goto case SearchStringTypes.StartsWith;
                case SearchStringTypes.NotEndsWith:
                    invert = true;
                    goto case SearchStringTypes.EndsWith;
                default:
                    text = CompareStrings(searchInExpression, SearchFor);
                    break;
            }

            // This inversion for use when searching the tree (View functionality within Data Sheet)
            if (invert)
            {
                text = "(Not(" + text + "))";
            }

            return text;
        }

        private string GetLevelCheckMdx(Dimension hierarchy, string levelUN)
        {
            switch (this.m_Query.ServerType)
            {
                case ServerTypes.AS2008:
                case ServerTypes.MicrosoftSql2022Ssas:
                case ServerTypes.MicrosoftSql2025Ssas:
                    // These server types test the level through the LEVEL_UNIQUE_NAME property
                    // string instead of the IS operator.
                    return hierarchy.UniqueName + ".CurrentMember.Properties(\"LEVEL_UNIQUE_NAME\") = \"" + levelUN + "\"";
                default:
                    return hierarchy.UniqueName + ".CurrentMember.Level IS " + levelUN;
            }
        }

        private string GetLevelClause(string level, ComparisonOperators comparison)
        {
            // Parsed with the current culture, unlike the other level-number parses, which use
            // invariant culture.
            var levelNumber = int.Parse(m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, level, "LEVEL_NUMBER"));
            return Hierarchy.UniqueName + ".CurrentMember.Level.Ordinal" + Filter.GetOperation(comparison) + levelNumber.ToString(CultureInfo.InvariantCulture);
        }

        private string CompareStrings(string property, string conststr)
        {
            // A quoted search text is never exactly "NULL", so only the null token reaches this
            // IsEmpty branch.
            if (string.Equals(conststr, "NULL", System.StringComparison.OrdinalIgnoreCase))
            {
                return "IsEmpty(" + property + ")";
            }

            var CaseSensitivity = Search.CaseSensitivity;
            // A requested case mode the provider cannot express falls back to the default
            // comparison.
            if ((CaseSensitivity == CaseSensitivities.Insensitive && !m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "LCase"))
                || (CaseSensitivity == CaseSensitivities.Sensitive && !m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "StrComp")))
                CaseSensitivity = CaseSensitivities.Database;

            switch (CaseSensitivity)
            {
                case CaseSensitivities.Insensitive:
                    // Only the constant is lowered in C#; the property is lowered on the server.
                    return LCaseFunction + "(" + property + ") = " + conststr.ToLower();

                case CaseSensitivities.Sensitive:
                    return "StrComp(" + property + ", " + conststr + ", 0) = 0";

                case CaseSensitivities.Database:
                    return property + " = " + conststr;
                default:
                    throw new System.NotImplementedException();
            }
        }

        private string LCaseFunction
        {
            get
            {
                switch (this.m_Query.ServerType)
                {
                    case ServerTypes.Generic:
                    case ServerTypes.MSDASQL:
                    case ServerTypes.MicrosoftCubeGenerator:
                        return "Lower";
                    default:
                        return "LCase";
                }
            }
        }

        /// <summary>
        /// If there's an intrinsic properties on the server corresponding
        /// to the specified property, this function will return
        /// <c>true</c> and <paramref name="intrinsicProperty"/> will be
        /// initialized to the name of that intrinsic property.
        /// </summary>
        /// <param name="property">The name of a <see cref="MemberProperty"/> within
        /// this dimension.
        /// </param>
        /// <param name="intrinsicProperty">
        /// If this function returns <b>true</b>, the name of the intrinsic property
        /// for the property.
        /// </param>
        /// <returns><b>true</b> if the property has a corresponding intrinsic
        /// property that can be used in place of the property (<paramref name="intrinsicProperty"/> will be
        /// initialized to the name of that intrinsic property),
        /// or <b>false</b> otherwise.
        /// </returns>
        private bool TryConvertPropertyToIntrinsicProperty(string property, out string intrinsicProperty)
        {
            switch (this.m_Query.ServerType)
            {
                case ServerTypes.MicrosoftCubeGenerator:
                case ServerTypes.Generic:
                    // For these server types, captions are searched through MEMBER_NAME instead.
                    if (property == "MEMBER_CAPTION")
                    {
                        // SQL 7.0 on AS2000 claims to supply captions but doesn't
                        // NAME is evaluated on server
                        intrinsicProperty = "MEMBER_NAME";
                        return true;
                    }

                    break;
            }

            intrinsicProperty = null;
            return false;
        }
    }
}
