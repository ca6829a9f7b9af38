/*
 * Builds MDX Filter calls around an inner set. The condition comes from a report Filter definition
 * or, failing that, from a list of levels to hide. AddFilterStartClause, the inner set and
 * AddFilterEndClause must be written in that order to give Filter ( set , condition ). The Filter
 * path compares the left tuple with a number, with a tuple from RightDimensions, with Null, with a
 * range or with text searches. The pivot-table subclass only wraps the inner set in Hierarchize
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents a "Filter" clause.</summary>
	internal class FilterFunction : RankOrFilterFunction {

		private TalmeVio.Data.ReportDefinition.Filter m_Filter;

		internal FilterFunction(Query query)
			: base(query)
		{
		}

		/// <summary>
		/// When set, this takes precedence over HiddenLevels in AddFilterEndClause.
		/// </summary>
		public TalmeVio.Data.ReportDefinition.Filter Filter {
			get { return m_Filter; }
			set { m_Filter = value; }
		}

		/// <summary> Hide one or more levels in a hierarchy from showing up in the report. </summary>
		public List<string> HiddenLevels { get; set; }


		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			AddFilterStartClause(sbMdx);

			InnerSet.WriteMdx(sbMdx);

			AddFilterEndClause(sbMdx);
		}

		/// <summary>Add the opener for this MDX function i.e. "Filter ( "</summary>
		protected void AddFilterStartClause(StringBuilder sbMdx)
		{
			sbMdx.Append("Filter ( ");
		}

		/// <summary>Add the filter condition and the closing part for this MDX function</summary>
		protected void AddFilterEndClause(StringBuilder sbMdx)
		{
			sbMdx.Append(" , ");

            // A Filter definition is used first, then HiddenLevels; if neither is set, an
            // ArgumentException is thrown.
            if (Filter != null) {
                AddFilterExpression(sbMdx);
            } else if (HiddenLevels != null) {
                AddHiddenLevelsExpression(sbMdx);
            } else {
                throw new ArgumentException("No filter expression provided");
            }

            sbMdx.Append(" ) ");
		}

        private void AddFilterExpression(StringBuilder sbMdx) {
            // With no right dimensions the comparison is against literal values. Otherwise the
            // left tuple is compared with the tuple built from RightDimensions, and Value2 is
            // "Null".
            if (Filter.RightDimensions.Count == 0) {
                switch (Filter.ValueComparisonType) {
                    case TalmeVio.Data.ReportDefinition.Filter.ValueComparisonTypes.UseValue:
                    default:
                        AddFilterCondition(sbMdx, VariableToString(Filter.Value), VariableToString(Filter.Value2));
                        break;
                    case TalmeVio.Data.ReportDefinition.Filter.ValueComparisonTypes.UseNull:
                        AddFilterCondition(sbMdx, "Null", VariableToString(null));
                        break;
                    // Writes the value condition, then " And ", then the null condition, each
                    // built by AddFilterCondition.
                    case TalmeVio.Data.ReportDefinition.Filter.ValueComparisonTypes.UseValueAndNull:
                        AddFilterCondition(sbMdx, VariableToString(Filter.Value), VariableToString(Filter.Value2));
                        sbMdx.Append(" And ");
                        AddFilterCondition(sbMdx, "Null", VariableToString(null));
                        break;
                    case TalmeVio.Data.ReportDefinition.Filter.ValueComparisonTypes.UseValueOrNull:
                        AddFilterCondition(sbMdx, VariableToString(Filter.Value), VariableToString(Filter.Value2));
                        sbMdx.Append(" Or ");
                        AddFilterCondition(sbMdx, "Null", VariableToString(null));
                        break;
                    case TalmeVio.Data.ReportDefinition.Filter.ValueComparisonTypes.UseText:
                        AddTextFilterCondition(sbMdx);
                        break;
                }
            } else {
                StringBuilder sbValueMdx = new StringBuilder();
                AddTupleClauseWithMeasure(sbValueMdx, MergeDimensions(Filter.RightDimensions, false), false);
                AddFilterCondition(sbMdx, sbValueMdx.ToString(), VariableToString(null));
            }
        }


        /// <summary>
        /// A null variable becomes the literal Null; any other value uses invariant culture, so
        /// 1234.5 is always written as 1234.5 and never with a comma.
        /// </summary>
        private static string VariableToString(IVariable<double> var) {
            return var == null ? "Null" : var.Value.ToString(CultureInfo.InvariantCulture);
        }

        private void AddFilterCondition(StringBuilder sbMdx, string Value, string Value2) {
            ComparisonOperators op;
            string err;
            // Only operators that support validation are checked; a failed check throws with the
            // validator's message.
            if ((Filter.FilterOperation is IVariableWithValidation<ComparisonOperators>) && !((IVariableWithValidation<ComparisonOperators>)Filter.FilterOperation).TryValidateValue(out op, out err)) {
                throw new Exception(err);
            }

            // Ranges repeat the left tuple on each side: Between gives (expr >= V1 And expr <= V2)
            // and NotBetween gives (expr < V1 Or expr > V2).
            if (Filter.FilterOperation.Value == ComparisonOperators.Between || Filter.FilterOperation.Value == ComparisonOperators.NotBetween) {
                StringBuilder sbExpr = new StringBuilder();
                AddTupleClauseWithMeasure(sbExpr, MergeDimensions(Filter.LeftDimensions, false), false);
                string expr = sbExpr.ToString();
                sbMdx.Append("(");
                if (Filter.FilterOperation.Value == ComparisonOperators.Between) {
                    // >= Value1 and <= Value2
                    sbMdx.Append(expr);
                    sbMdx.Append(FilterOperationToString(ComparisonOperators.GreaterThanOrEqualTo) + Value);
                    sbMdx.Append(" And ");
                    sbMdx.Append(expr);
                    sbMdx.Append(FilterOperationToString(ComparisonOperators.LessThanOrEqualTo) + Value2);
                } else {
                    sbMdx.Append(expr);
                    sbMdx.Append(FilterOperationToString(ComparisonOperators.LessThan) + Value);
                    sbMdx.Append(" Or ");
                    sbMdx.Append(expr);
                    sbMdx.Append(FilterOperationToString(ComparisonOperators.GreaterThan) + Value2);
                }
                sbMdx.Append(")");
            } else {
                // A Null value writes an emptiness test in place of an operator. With
                // AllowNullComparison and EqualTo it writes IsEmpty(tuple); in every other case it
                // writes Not IsEmpty(tuple).
                if (Value == "Null") {
                    if (Filter.AllowNullComparison && Filter.FilterOperation.Value == ComparisonOperators.EqualTo) {
                        sbMdx.Append("IsEmpty(");
                        AddTupleClauseWithMeasure(sbMdx, MergeDimensions(Filter.LeftDimensions, false), false);
                        sbMdx.Append(")");
                    } else {
                        sbMdx.Append("Not IsEmpty(");
                        AddTupleClauseWithMeasure(sbMdx, MergeDimensions(Filter.LeftDimensions, false), false);
                        sbMdx.Append(")");
                    }
                } else {
                    AddTupleClauseWithMeasure(sbMdx, MergeDimensions(Filter.LeftDimensions, false), false);
                    sbMdx.Append(FilterOperationToString(Filter.FilterOperation.Value) + Value);
                }
            }
        }

        /// <summary>
        /// Text filters are settled as follows. Constant outcomes become True or False. Otherwise
        /// each search value gives one SearchFunction condition on the left tuple; these are joined
        /// with OR and put in parentheses only when there are two or more values.
        /// </summary>
        private void AddTextFilterCondition(StringBuilder sbMdx) {
            var info = Filter.GetTextFilterInfo();
            var values = info.Item1;
            bool alwaysTrue = info.Item2;
            bool alwaysFalse = info.Item3;

            if (alwaysTrue) {
                sbMdx.Append("True");
                return;
            }

            if (alwaysFalse) {
                sbMdx.Append("False");
                return;
            }

            StringBuilder sbExpr = new StringBuilder();
            AddTupleClauseWithMeasure(sbExpr, MergeDimensions(Filter.LeftDimensions, false), false);
            string expr = sbExpr.ToString();

            // The search type and case sensitivity come from the filter, so every value is matched
            // the same way.
            Search search = new Search {
                SearchStringType = Filter.SearchType.Value,
                CaseSensitivity = Filter.CaseSensitivity.Value
            };

            SearchFunction searchFunction = new SearchFunction(m_Query, null, search);

            if (values.Length > 1) {
                sbMdx.Append("(");
            }

            string sep = "";
            foreach (string value in values) {
                sbMdx.Append(sep);
                var tmp = searchFunction.GetTextConditionMdx(expr, value);
                sbMdx.Append(tmp);
                sep = " OR ";
            }

            if (values.Length > 1) {
                sbMdx.Append(")");
            }
        }

		/// <summary>
		/// Converts the comparison operator to its equivalent in MDX.
		/// </summary>
		internal static string FilterOperationToString(ComparisonOperators Op)
		{
			// Operators not listed here, including Between and NotBetween, fall back to " = ".
			// AddFilterCondition handles the range operators before it gets here.
			switch (Op) {
				case ComparisonOperators.EqualTo:
					return " = ";
				case ComparisonOperators.LessThan:
					return " < ";
				case ComparisonOperators.GreaterThan:
					return " > ";
				case ComparisonOperators.LessThanOrEqualTo:
					return " <= ";
				case ComparisonOperators.GreaterThanOrEqualTo:
					return " >= ";
				case ComparisonOperators.NotEqualTo:
					return " <> ";
				default:
					return " = ";
			}
		}

		/// <summary>
		/// Rejects members on any hidden level. For levels L1 and L2 of hierarchy H this writes
		/// Not(H.CurrentMember.Level is L1 Or H.CurrentMember.Level is L2). The data engine is
		/// asked for the hierarchy once per level.
		/// </summary>
		private void AddHiddenLevelsExpression(StringBuilder sbMdx) {
			sbMdx.Append("Not(");
			string sep = "";
			foreach (var levelName in HiddenLevels) {
				var hierarchyUniqueName = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, levelName, "HIERARCHY_UNIQUE_NAME");

				sbMdx.Append(sep + hierarchyUniqueName + ".CurrentMember.Level is " + levelName);

				sep = " Or ";
			}
			sbMdx.Append(")");
		}

	}


	/// <summary>Represents a "Filter" clause.
	/// Represents a Filter, but based off the pivot table layout.</summary>
	internal class FilterPivotTableFunction : FilterFunction {
		internal FilterPivotTableFunction(Query query)
			: base(query)
		{
		}

		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			AddFilterStartClause(sbMdx);

			// Hierarchize puts the inner set into hierarchy order before the condition is applied;
			// the filter condition itself is the same as the base class's.
			sbMdx.Append("Hierarchize(");
			InnerSet.WriteMdx(sbMdx);
			sbMdx.Append(")");

			AddFilterEndClause(sbMdx);
		}
	}

}
