/*
 * Builds MDX expression text for a report query's custom calculated members. Microcharts register
 * nested WITH members on the query. RegisterMicroChart sends each part through the
 * RegisterCustomMdx overloads. Aggregate and list parts resolve their values through the
 * string-expression overload, and RegisterCalculationForTuple then slices results by tuple
 * members, aggregating several members of one hierarchy into one. RegisteredMember pairs a
 * registered name with a literal-constant flag, which decides whether tuples are applied and empty
 * checks emitted. GenerateMdx instead returns a single expression chosen by the member's runtime
 * type, and provider capability flags pick between alternative MDX forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.CustomMembers;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	/// <summary>
	/// Manages the Generation of Mdx for custom member types using Mdx
	/// </summary>
	internal static class CustomMdxGenerator
	{
        /// <summary>
        /// Pairs the text used to reference a value (a registered WITH member alias, a member
        /// unique name or a literal) with whether that text is a number or quoted-string literal.
        /// </summary>
        private struct RegisteredMember
        {
            private string m_UniqueName;
            private bool m_IsConstant;

			public RegisteredMember(string UniqueName, bool IsConstant)
			{
				this.m_UniqueName = UniqueName;
				this.m_IsConstant = IsConstant;
			}

			public string UniqueName
			{
				get { return m_UniqueName; }
			}

			public bool IsConstant
			{
				get { return m_IsConstant; }
			}


			public override bool Equals(object obj)
			{
				// Delegates to ==, which compares the name with ordinal string equality and the
				// constant flag.
				return this == (RegisteredMember)obj;
			}

			public override int GetHashCode()
			{
				// XOR of both field hashes, so values equal under == hash alike.
				return UniqueName.GetHashCode() ^ IsConstant.GetHashCode();
			}

			public static bool operator ==(RegisteredMember lhs, RegisteredMember rhs)
			{
				return lhs.UniqueName == rhs.UniqueName && lhs.IsConstant == rhs.IsConstant;
			}

			public static bool operator !=(RegisteredMember lhs, RegisteredMember rhs)
			{
				return lhs.UniqueName != rhs.UniqueName || lhs.IsConstant != rhs.IsConstant;
			}

			/// <summary>
			/// Sentinel for "nothing registered": a null name with IsConstant true. Callers compare
			/// against it with != to drop parts, so no real result may carry a null name with the
			/// constant flag set.
			/// </summary>
			static public RegisteredMember Empty = new RegisteredMember(null, true);
        }

        /// <summary>
        /// Registers the specified Microchart member
        /// </summary>
        /// <param name="q"></param>
        /// <param name="dim"></param>
        /// <param name="mdxdef"></param>
        internal static void RegisterMicroChart(Query q, Dimension dim, MicroChartMember mdxdef)
        {
            // Resolved once per chart and passed down, so every value-to-text conversion in the
            // chart uses the same form.
            bool useCStr = q.DataEngine.GetProviderSupportsProp(q.Report.Connection, "CSTR");

            List<String> names = new List<string>();
            List<RegisteredMember> values = new List<RegisteredMember>();


            // The names and values lists stay parallel by index; only parts that registered
            // something are added to either.
            foreach (var tempPart in mdxdef.Parts)
            {
                RegisteredMember part;
                switch (tempPart.Type)
                {
                    case DynamicallyTypedMember.Types.Aggregate:
                        part = RegisterCustomMdx(q, dim, tempPart.Aggregate, useCStr);
                        break;
                    case DynamicallyTypedMember.Types.Expression:
                        part = RegisterCustomMdx(q, dim, tempPart.Expression);
                        break;
                    case DynamicallyTypedMember.Types.ExpressionList:
                        part = RegisterCustomMdx(q, dim, tempPart.ExpressionList, useCStr);
                        break;
                    default:
                        // Unknown part types yield Empty and are dropped below, as are empty
                        // expressions and empty expression lists, which also return Empty.
                        part = RegisteredMember.Empty;
                        break;
                }
                if (part != RegisteredMember.Empty)
                {
                    names.Add(tempPart.Name);
                    values.Add(part);
                }
            }

            // Fresh alias that will hold the concatenated "name=value" text; the chart member
            // registered under mdxdef.UniqueName refers to it.
            String WithMember = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);

            //Build the MicrochartMember definition, based on the registered/registering parts, and register it, saving the name
            StringBuilder miniMemberMdx = new StringBuilder();
            StringBuilder chartMember = new StringBuilder();
            // The first part opens a string literal and later parts add "&name=". For parts A =
            // [M].[x] and B = 5 with useCStr, the text becomes "A=" + CStr([M].[x]) + "&B=" +
            // CStr(5).
            String separator = "\"";
            //then a decider for the top part that calls each microchart part creator
            String emptyCheck = "IIf(";
            for (int i = 0; i < names.Count; i++)
            {
                String name = names[i];
                var value = values[i];
                miniMemberMdx.Append(separator + name + "=\" + " + CStr(value.UniqueName, useCStr));
                separator = " + \"&";

                // Only non-constant parts join the empty check, since literals are never empty.
                // With parts a and b this builds IIf(IsEmpty(a) And IsEmpty(b), Null,
                // <WithMember>), so the chart is null only when every such part is empty.
                if (!value.IsConstant)
                {
                    chartMember.Append(emptyCheck + "IsEmpty(" + value.UniqueName + ")");
                    emptyCheck = " And ";
                }
            }
            chartMember.Append(", Null, " + WithMember + ")");

            // Both members are registered in the chart's dimension: the text member under the
            // generated alias, and the empty-check wrapper under the chart's own unique name.
            q.RegisterWithMember(dim.UniqueName, WithMember, miniMemberMdx.ToString());
            q.RegisterWithMember(dim.UniqueName, mdxdef.UniqueName, chartMember.ToString());


        }

		/// <summary>
		/// Converts a member to a string
		/// </summary>
		/// <param name="s"></param>
		/// <param name="b">flag indicating whether to convert or not</param>
		/// <returns></returns>
		static string CStr(string s, bool b)
		{
			// With b false the expression passes through unchanged. With b true, "[M].[x]" becomes
			// "CStr([M].[x])".
			if (!b)
			{
				return s;
			}
			else
			{
				return "CStr(" + s + ")";
			}
		}

		/// <summary>
		/// Generates Mdx to produce the value for an aggreagate member
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="agg"></param>
		/// <param name="useCStr">flag to indicate whether to use the CSTR function to convert values to text</param>
		/// <returns></returns>
		private static RegisteredMember RegisterCustomMdx(Query q, Dimension dim, Aggregate agg, bool useCStr)
		{

			// Provider capabilities read per call. BasicIif is set when the IIF capability is
			// missing, and then the result is split across two registered members.
			bool CountExcludesEmpty = q.DataEngine.GetProviderSupportsProp(q.Report.Connection, "COUNTEXCLUDESEMPTY");
			bool BasicIif = !q.DataEngine.GetProviderSupportsProp(q.Report.Connection, "IIF");

			string value;
			string hierarchy;

			// The value comes from a text expression registered in the measures dimension, or else
			// from the MDX of the value dimension selection. hierarchy records which of the two
			// applies, for the tuple filtering and the count below. Neither present throws
			// ArgumentException.
			if (!string.IsNullOrEmpty(agg.ValueExpression))
			{
				value = RegisterCustomMdx(q, q.Report.MeasuresDimension, agg.ValueExpression).UniqueName;
				hierarchy = q.Report.MeasuresHierarchyUniqueName;
			}
			else if (agg.ValueDimensionSelection != null)
			{
				MemberSetAggregate ValueMemberSet = new MemberSetAggregate(q);
				ValueMemberSet.Dimension = agg.ValueDimensionSelection;
				value = ValueMemberSet.Mdx;
				hierarchy = agg.ValueDimensionSelection.UniqueName;
			}
			else
			{
				throw new ArgumentException("Invalid AggregateMember");
			}

			List<string> tuple = new List<string>();
			// A tuple item on the value's own hierarchy replaces the value, and the last such item
			// wins; all other items are kept to slice the result later. For example, with a value
			// on [Measures] and tuple [Measures].[Sales], [Region].[East], the value becomes
			// [Measures].[Sales] and only [Region].[East] remains.
			foreach (string item in agg.Tuple)
			{
				if (q.DataEngine.GetMemberProp(q.Report.Connection, item, "HIERARCHY_UNIQUE_NAME") == hierarchy)
				{
					value = item;
				}
				else
				{
					tuple.Add(item);
				}
			}

			// The set over which the value is listed comes from the aggregate dimension selection;
			// its hierarchy name is compared with the value's below.
			MemberSet AggregateMemberSet = new MemberSet(q);
			AggregateMemberSet.Dimension = agg.AggregateDimensionSelection;

			string setHierarchy = agg.AggregateDimensionSelection.UniqueName;
			string set = AggregateMemberSet.Mdx;

			string alias;
			if (BasicIif)
			{
				//basic IIFs only allow simple results, so the generated list and the empty check are registered as separate members.
				string thisWithMember = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);
				alias = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);

				// GENERATE walks the set and joins each element's value as text with "|" between
				// elements, writing "" for empty values. This list is registered under
				// thisWithMember, and the member registered under alias returns NULL when the
				// count is zero and otherwise refers to it.
				string aliasMdx = "GENERATE( " + set + " , IIF(ISEMPTY( " + value + "), \"\" ," + CStr(value, useCStr) + "), \"|\" )";
				// When value and set share a hierarchy only the set is counted; otherwise the set
				// is crossed with {value}. EXCLUDEEMPTY is added only when the provider reports
				// COUNTEXCLUDESEMPTY support.
				string thisWithMemberMdx = "IIF( COUNT( {" + set + "}"
					+ ((hierarchy == setHierarchy) ? "" : " * {" + value + "}")
					+ (CountExcludesEmpty ? ", EXCLUDEEMPTY" : "") + " ) = 0, NULL, " + thisWithMember + ")";

				q.RegisterWithMember(dim.UniqueName, thisWithMember, aliasMdx);
				q.RegisterWithMember(dim.UniqueName, alias, thisWithMemberMdx);
			}
			else
			{
				// Full IIF support lets the zero-count check and the GENERATE list sit in one
				// member.
				alias = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);
				string aliasMdx = "IIF( COUNT( {" + set + "}"
					+ ((hierarchy == setHierarchy) ? "" : " * {" + value + "}")
					+ (CountExcludesEmpty ? ", EXCLUDEEMPTY" : "") + " ) = 0, NULL, GENERATE( " + set + ",  IIF(ISEMPTY(" + value + "),\"\"," + CStr(value, useCStr) + "), \"|\" ) )";
				q.RegisterWithMember(dim.UniqueName, alias, aliasMdx);
			}
			// The alias is never treated as constant, so any remaining tuple members always slice
			// it through a further registered member.
			return RegisterCalculationForTuple(q, dim, alias, false, tuple);
		}

		/// <summary>
		/// Generates Mdx for a list of values on an axis member
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="list"></param>
		/// <param name="useCStr">flag to indicate whether to use the CSTR function to convert values to text</param>
		/// <returns></returns>
		private static RegisteredMember RegisterCustomMdx(Query q, Dimension dim, ExpressionListMember list, bool useCStr)
		{
			// An empty list registers nothing, and callers drop the Empty result.
			if (list.Count == 0)
			{
				return RegisteredMember.Empty;
			}

			StringBuilder listMdx = new StringBuilder();
			string separator = "";
			bool value_constant = true;
			// Each item is registered and sliced by its own tuple first. The list counts as
			// constant only if every item does, so a single non-constant item makes it take part
			// in microchart empty checks.
			foreach (ExpressionMember item in list)
			{
				RegisteredMember value = RegisterCustomMdx(q, dim, item);
				value_constant = value_constant && value.IsConstant;
				listMdx.Append(separator + CStr(value.UniqueName, useCStr));
				// Items are joined as text with "|". For X and "a" with useCStr the result is
				// CStr(X) + "|" + CStr("a").
				separator = " + \"|\" + ";
			}

			// The whole list becomes one WITH member in the target dimension, returned under its
			// alias.
			string alias = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);

			q.RegisterWithMember(dim.UniqueName, alias, listMdx.ToString());

			return new RegisteredMember(alias, value_constant);

		}

		/// <summary>
		/// gnerates the Mdx for an expression custom member, returning the result as a calculation
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="expression"></param>
		/// <returns></returns>
		private static RegisteredMember RegisterCustomMdx(Query q, Dimension dim, ExpressionMember expression)
		{
			// The expression is registered first, and its tuple is then applied. Constant
			// expressions come back unsliced.
			RegisteredMember expressionMdx = RegisterCustomMdx(q, dim, expression.ValueExpression);
			return RegisterCalculationForTuple(q, dim, expressionMdx, expression.Tuple);
		}

		/// <summary>
		/// Generates Mdx for a custom expression
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="ExpressionText">the text to convert</param>
		/// <returns></returns>
		private static RegisteredMember RegisterCustomMdx(Query q, Dimension dim, string ExpressionText)
		{
			// Null or empty text yields Empty, which callers treat as absent.
			if (string.IsNullOrEmpty(ExpressionText))
			{
				return RegisteredMember.Empty;
			}

			// Any of these characters anywhere in the text counts as an operation, including
			// inside brackets or quotes. For example, "-5" or "[A-B]" is registered as a
			// calculation and is never constant.
			bool ContainsOperations = ExpressionText.IndexOfAny(new char[] { '+', '-', '*', '/', '(', ')' }) > -1;
			double targetValue;
			// A text literal is recognised only by quotes at both ends, without checking the
			// content between them.
			bool litText = ExpressionText[0] == '"' && ExpressionText[ExpressionText.Length - 1] == '"';
			// NumberStyles.Any with the invariant culture accepts thousands separators and
			// currency forms, so "1,000" counts as a numeric constant.
			bool litConst = double.TryParse(ExpressionText, NumberStyles.Any, CultureInfo.InvariantCulture, out targetValue);
			bool isConstant = !ContainsOperations && (litText || litConst);

			string uniqueName;
			// Only operation-bearing text gets its own WITH member. A plain member name or literal
			// is referenced as written, with no registration.
			if (ContainsOperations)
			{
				string alias = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);
				q.RegisterWithMember(dim.UniqueName, alias, ExpressionText);
				uniqueName = alias;
			}
			else
			{
				uniqueName = ExpressionText;
			}

			return new RegisteredMember(uniqueName, isConstant);
		}

		/// <summary>
		/// Generates Mdx to append the tuple to the expression as a calculation. 
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="Calculation"></param>
		/// <param name="Tuple"></param>
		/// <returns></returns>
        private static RegisteredMember RegisterCalculationForTuple(Query q, Dimension dim, RegisteredMember Calculation, List<string> Tuple)
		{
			// Unpacks a RegisteredMember into the name-and-flag overload.
			return RegisterCalculationForTuple(q, dim, Calculation.UniqueName, Calculation.IsConstant, Tuple);
		}
		
		/// <summary>
		/// Generates Mdx to append the tuple to the expression as a calculation. 
		/// </summary>
		/// <param name="q"></param>
		/// <param name="dim"></param>
		/// <param name="CalculationUniqueName"></param>
		/// <param name="Tuple"></param>
		/// <returns></returns>
        private static RegisteredMember RegisterCalculationForTuple(Query q, Dimension dim, string CalculationUniqueName, bool IsConstant, List<string> Tuple)
		{
			// With no tuple, or a constant calculation, the input is returned as is and nothing is
			// registered, because slicing a literal by members would not change it.
			if (Tuple == null || Tuple.Count == 0 || IsConstant)
			{
				return new RegisteredMember(CalculationUniqueName,  IsConstant);
			}

			// Reduces the tuple to one member per hierarchy, aggregating where a hierarchy has
			// several.
			List<string> stackedTuple = GetMembersFromTuple(q, Tuple);

			string aliasedMemberName = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), dim.UniqueName);

			// Registers the tuple (calculation, members...) as a new non-constant member. For
			// example, calculation [W1] with tuple [Region].[East], [Region].[West], [Product].[A]
			// becomes ([W1], <aggregate of East and West>, [Product].[A]).
			MemberListTuple tupledMember = new MemberListTuple(q);
			tupledMember.Members = new List<string>();
			tupledMember.Members.Add(CalculationUniqueName);
			tupledMember.Members.AddRange(stackedTuple);
            StringBuilder tupledMemberMdx = new StringBuilder() ;
			tupledMember.WriteMdx(tupledMemberMdx);
			q.RegisterWithMember(dim.UniqueName, aliasedMemberName, tupledMemberMdx.ToString());

            return new RegisteredMember(aliasedMemberName, false);
		}

		/// <summary>
		/// Efficiently converts a tuple to a full list of members
		/// </summary>
		/// <param name="q"></param>
		/// <param name="Tuple"></param>
		/// <returns></returns>
		private static List<string> GetMembersFromTuple(Query q, List<string> Tuple)
		{
			//First, parse the tuple down to a list of members and aggregates
			Dictionary<string, List<string>> tuples = new Dictionary<string, List<string>>();
			// Each member's hierarchy is looked up from the provider, giving one list per distinct
			// hierarchy, with members kept in tuple order.
			foreach (var item in Tuple)
			{
				string hierarchy = q.DataEngine.GetMemberProp(q.Report.Connection, item, "HIERARCHY_UNIQUE_NAME");
				List<string> tuplemembers;
				if (!tuples.TryGetValue(hierarchy, out tuplemembers))
				{
					tuplemembers = new List<string>();
					tuples.Add(hierarchy, tuplemembers);
				}
				tuplemembers.Add(item);
			}

			List<string> BaseMembers = new List<string>();
			foreach (var item in tuples)
			{
				//no need to aggregate single members, so just pass them through
				if (item.Value.Count == 1)
				{
					// A hierarchy with a single member is used directly, and only hierarchies with
					// two or more members get a registered aggregate.
					BaseMembers.Add(item.Value[0]);
				}
				else
				{
					//aggregate the values
					BaseMembers.Add(RegisterAggregate(q, item.Key, item.Value));
				}
			}
			return BaseMembers;
		}

		/// <summary>
		/// creates a sum calculation of a set of tuple members
		/// </summary>
		/// <param name="q"></param>
		/// <param name="Hierarchy"></param>
		/// <param name="Members"></param>
		/// <returns></returns>
		private static string RegisterAggregate(Query q, string Hierarchy, List<string> Members)
		{
			// The member is registered in the members' own hierarchy rather than in the
			// calculation's dimension, so it can stand in the tuple beside other hierarchies. Its
			// formula is whatever AggregateFunction.Create returns for this query, applied to the
			// member list. The returned alias is what goes into the tuple.
			string FixedMember = q.DataEngine.FixMemberName(q.GetWithMemberCaption(), Hierarchy);
			var aggregateFunction = AggregateFunction.Create(q);
            var aggMembers = new MemberListSet(q);
			aggregateFunction.InnerSet = aggMembers;
			aggMembers.Members = Members;
			StringBuilder sum = new StringBuilder();
			aggregateFunction.WriteMdx(sum);
			q.RegisterWithMember(Hierarchy, FixedMember, sum.ToString());
			return FixedMember;
		}

		/// <summary>
		/// Type tests run in a fixed order and the first match wins, so a member matching several
		/// types takes the earliest branch. Each test sits in its own block so the name mi can be
		/// reused. Unmatched types throw NotSupportedException.
		/// </summary>
		internal static string GenerateMdx(Query q, CalculatedMember mem)
		{
			{
				ServerCalculatedMember mi = mem as ServerCalculatedMember;
				if (mi != null)
				{
					// We've already done the hard work of getting the calc from AMO...
					return mi.Mdx;
				}
			}
			{
				RankCalculatedMember mi = mem as RankCalculatedMember;
				if (mi != null)
				{
					return GenerateRankingMdx(q, mi);
				}
			}
			{
				RunningTotalCalculatedMember mi = mem as RunningTotalCalculatedMember;
				if (mi != null)
				{
					return GenerateRunningTotalMdx(q, mi);
				}
			}
			{
				TabularAggregateMeasure mi = mem as TabularAggregateMeasure;
				if (mi != null)
				{
					// This branch returns DAX rather than MDX, built from the column information
					// the data engine finds for the measure. It throws when none is found.
					Dictionary<string, string> info = q.DataEngine.GetColumnForTabularAggregateMeasure(q.Report.Connection, mi);
					if (info == null)
						throw new Exception("Could not find column for TabularAggregateMeasure");
					return TalmeVio.Data.AnalysisServices.Dax.MeasureColumnExpression.GenerateDax(q.Report.Connection, info, mi.Aggregate);
				}
			}
			{
				AggregateMember mi = mem as AggregateMember;
				if (mi != null)
				{
					return GenerateAggregateMdx(q, mi);
				}
			}
			{
				SearchedCaseExpression mi = mem as SearchedCaseExpression;
				if (mi != null)
				{
					return GenerateCaseMdx(q, mi);
				}
			}
			{
				AscendantCountCalculatedMember mi = mem as AscendantCountCalculatedMember;
				if (mi != null)
				{
					return GenerateAscendantCountMdx(q, mi);
				}
			}
			{
				AncestorPositionComparerCalculatedMember mi = mem as AncestorPositionComparerCalculatedMember;
				if (mi != null)
				{
					return AncestorPositionMdx(q, mi);
				}
			}
			{
				AbsMember mi = mem as AbsMember;
				if (mi != null)
					return AbsMdx(q, mi);
			}

            throw new NotSupportedException();
		}

		static string GenerateRunningTotalMdx(Query q, RunningTotalCalculatedMember run)
		{
			// Step 1, lookup the hierarchy
			Dimension hier;
			// An unknown hierarchy yields the MDX string literal "#Error" instead of throwing.
			if (!q.Report.TryFindDimension(run.Hierarchy, out hier))
			{
				return "\"#Error\"";
			}

			// Step 2, validate hierarchy
			try
			{
				// The axis number is only a validity check: any exception from it also yields
				// "#Error".
				q.GetMdxAxisNumber(hier.Dimensions.Axis.ID);
			}
			catch
			{
				return "\"#Error\"";
			}

			//  Get a aggregation function to roll-up the total
			AggregateFunctionBase func = MdxSet.GetAggregateFunction(q, hier.AggregateFunction);

			// Step 3, build Mdx to drop, to convert "March" to "{ Jan:Mar }"
			int offset = hier.Dimensions.IndexOf(hier);
			AxisFunction thing = new AxisFunction(q, hier.Dimensions.Axis.ID);
			string setmdx = 
				"{" + 
					thing.Mdx + ".Item(0).Item(" + offset.ToString(CultureInfo.InvariantCulture) + ") : " + run.Hierarchy + ".CurrentMember}";

			// Step 4, add the measures to a dimension slice
			string measuresUniqueName = q.DataEngine.GetMemberProp(q.Report.Connection, run.Measure, "HIERARCHY_UNIQUE_NAME");
			Dimension measuresDim = q.DataEngine.InitDimension(q.Report.Connection, measuresUniqueName);
			measuresDim.MemberSelections.Add(new MemberSelection(q.DataEngine.InitMember(q.Report.Connection, run.Measure), MemberSelectionType.Member, 0));
			DimensionCollection slice = new DimensionCollection(string.Empty) { measuresDim };

			StringFunction setdef = new StringFunction(q) { SetDefinition = setmdx };
			func.InnerSet = setdef;
			func.Slice = slice;
			return func.Mdx;
		}


        static string GenerateRankingMdx(Query q, RankCalculatedMember rank)
        {
			// With no dimensions on the ranked axis there is nothing to rank, so the constant 1 is
			// returned.
			DimensionCollection axis = q.Report.Axes[rank.AxisToRank].Dimensions;
			if (axis.Count == 0)
			{
				return "1";
			}

			// Only the first tuple of RankBy is used. Members a and b become "(a, b)", which
			// serves as the order expression and as the empty test.
			string[] tuple = rank.RankBy.GetTuples().First();
			string tupleUniqueName = "(";

			string separator = "";
			foreach (string return_member in tuple)
			{
				tupleUniqueName = tupleUniqueName + separator + return_member;
				separator = ", ";
			}
			tupleUniqueName = tupleUniqueName + ")";

			// If we removed nulls, query builder will wrap the StringRankingFunction with: IIf(IsEmpty(tupleMbr, Null, "+func+")
			StringBuilder arguments = new StringBuilder();
			// With RemoveNulls the rank is wrapped as Iif(IsEmpty(tuple), Null, Rank(...)), and
			// the extra closing bracket is added at the end.
			if (rank.RemoveNulls)
			{
				arguments.Append("Iif(");
				arguments.Append("IsEmpty" + tupleUniqueName + ", ");
				arguments.Append("Null, ");
			}
			arguments.Append("Rank(");

			/////// Member to Rank ///////////////////////////////////////
			separator = "";
			arguments.Append("(");
			// The ranked member is the tuple of every axis dimension's current member, for example
			// ([A].CurrentMember, [B].CurrentMember).
			foreach (Dimension item in axis)
			{
				arguments.Append(separator + item.UniqueName + ".CurrentMember");
				separator = ", ";
			}
			arguments.Append(")");

			arguments.Append(", ");


			/////// Set in which the rank will occur ///////////////////////////////////
			arguments.Append(GetRankingSet(q, rank));
			
			arguments.Append(", ");
			
			// Order expression.
			arguments.Append(tupleUniqueName);

			arguments.Append(")");

			if (rank.RemoveNulls)
			{
				arguments.Append(")");
			}
			return arguments.ToString();
        }

		static string GetRankingSet(Query q, RankCalculatedMember rank)
		{
			// Axis ranks across the axis's full tuples. Level and Siblings cross each axis
			// dimension's current-member set, for example
			// ([A].CurrentMember.Siblings*[B].CurrentMember.Siblings). Any other value throws
			// NotSupportedException.
			switch (rank.RankWithin)
			{
				case RankCalculatedMember.RankWithinTypes.Axis:
				{
					AxisFunction ax = new AxisFunction(q, rank.AxisToRank);
					return ax.Mdx;
				}
				case RankCalculatedMember.RankWithinTypes.Level:
				case RankCalculatedMember.RankWithinTypes.Siblings:
				{
					string bracket = rank.RankWithin == RankCalculatedMember.RankWithinTypes.Level ? "Level.Members" : "Siblings";
					StringBuilder sets = new StringBuilder("(");
					string separator = "";
					foreach (Dimension item in q.Report.Axes[rank.AxisToRank].Dimensions)
					{
						sets.Append(separator + item.UniqueName + ".CurrentMember." + bracket);
						separator = "*";
					}
					sets.Append(")");
					return sets.ToString();
				}
				default:
					throw new NotSupportedException();
			}
		} 
        static string GenerateAggregateMdx(Query q, AggregateMember agg)
        {
			DataAccessorBase DataAccessor = q.DataEngine;

			Connection Connection = q.Report.Connection;
			Dimension dim = agg.Dimension;

			// Initial filter.  In the case that we are applying an extra layer set functions, we can reduce the Mdx.
			bool reduce = agg.ReduceSetsToMembers;  // if the user has set the flag, then agree, 
			// Reduction must be requested by the member. It is abandoned when there are more than
			// two member sets and any of them does not combine by Union.
			if (reduce)
			{
				// But if a selection is based on a set, then don't reduce
				if (dim.MemberSets.Count() > 2)
				{
					// Ok we have more that 2
					if (dim.MemberSets.Any(set => set.CombinationMode != SetFunctionCombinationModes.Union))
					{
						reduce = false;
					}
				}
			}
			if (reduce)
			{
				//Only sorting and subset grouping set functions are allowed when reducing
				if(dim.SetFunctions.Union(dim.MemberSets.SelectMany(set => set.SetFunctions)).Where(func => (!(func is Sorting) && !(func is SubsetGrouping))).Any())
				{
					reduce = false;
				}
			}

			string SelectionMdx;
			if (reduce)
			{

				// Selections are rewritten only for the duration of this block. Disposal restores
				// them even when a shortcut below returns early.
				using (Reduce(q, agg))
				{
					int selectionCount = dim.GetSelectionCount();

					// With no selections the hierarchy's default member name is returned as is,
					// with no aggregate wrapper.
					if (selectionCount == 0)
					{
						return DataAccessor.GetHierProp(Connection, dim.UniqueName, "DEFAULT_MEMBER");
					}

					// A single selection of type Member resolves to a plain member expression: the
					// member name, the first resolved item of a custom range, or the default
					// member. Other item kinds fall through to the full selection MDX.
					if (selectionCount == 1 && dim.MemberSelections[0].SelectionType == MemberSelectionType.Member)
					{
						SelectionItem item = dim.MemberSelections[0].Item;
						if (item is Member)
						{
							return dim.MemberSelections[0].Item.UniqueName;
						}
						else if (item is CustomSelectionItem)
						{
							var range = q.GetRangeMembers(dim.UniqueName, (CustomSelectionItem)item);
							return range.Item1[0].resolvedText;
						}
						else if (item is DefaultMember)
						{
							return DataAccessor.GetHierProp(Connection, dim.UniqueName, "DEFAULT_MEMBER");
						}
					}
					SelectionMdx = MdxGenerator.GenerateMdx(q, dim);
				}
			}
			else
			{
				SelectionMdx = MdxGenerator.GenerateMdx(q, dim);
			}


			// Aggregation function
			StringFunction selectThing = new StringFunction(q)
			{
				SetDefinition = SelectionMdx
			};

			AggregateFunctionBase funcmdx = q.GetAggregateFunction(dim);
			funcmdx.InnerSet = selectThing;
			return funcmdx.Mdx;
        }

		/// <summary>
		/// Records temporary changes to the selections of a dimension and restores them when disposed
		/// </summary>
		class ReducingChanges :IDisposable
		{
			Dimension _dim;
			Dictionary<int, object> _changes;
			public ReducingChanges(Dimension dim)
			{
				_dim = dim;
				_changes = new Dictionary<int, object>();
			}
			/// <summary>
			/// Adds a selection to a dimension in a given position
			/// </summary>
			/// <param name="item"></param>
			/// <param name="index"></param>
			internal void ReplaceAt(MemberSelection item, int index)
			{
				var ms = _dim.MemberSelections;
				_changes.Add(index, ms[index]);
				ms[index] = item;
			}

			/// <summary>
			/// Changes the selection for a member
			/// </summary>
			/// <param name="type"></param>
			/// <param name="index"></param>
			internal void UpdateAt(MemberSelectionType type, int index)
			{
				// Only the type is swapped here: the selection object stays in place, so Dispose
				// restores just the type.
				var ms = _dim.MemberSelections;
				_changes.Add(index, ms[index].SelectionType);
				ms[index].SelectionType = type;
			}

			/// <summary>
			/// Restores the original selections
			/// </summary>
			public void Dispose()
			{
				// A replaced selection is restored as a whole object, while updated ones get back
				// only their old type.
				var ms = _dim.MemberSelections;

				foreach (KeyValuePair<int, object> item in _changes)
				{
					if (item.Value is MemberSelection)
					{
						ms[item.Key] = (MemberSelection)item.Value;
					}
					else if (item.Value is MemberSelectionType)
					{
						ms[item.Key].SelectionType = (MemberSelectionType)item.Value;
					}
				}
			}
		}

		/// <summary>
		/// Rewrites the selections of the member's dimension so that each one yields plain members,
		/// and returns the recorded changes. The caller must dispose the result to restore the
		/// original selections.
		/// </summary>
		private static IDisposable Reduce(Query q, AggregateMember agg)
		{
			DataAccessorBase DataAccessor = q.DataEngine;
			Connection Connection = q.Report.Connection;
			Dimension dim = agg.Dimension;

			MemberSelectionCollection mbrs = dim.MemberSelections;

			ReducingChanges changes = new ReducingChanges(dim);

			for (int i = 0; i < mbrs.Count; i++)
			{
				MemberSelection mbr = mbrs[i];

				if (mbr.Item is Level)
				{
					MemberSelection member = null;

					// A level selection is replaced by the hierarchy's All member when one exists.
					// Without one, a level below level 0 is replaced by the top level, and a
					// selection already at level 0 is left alone.
					string All = DataAccessor.GetHierProp(Connection, dim.UniqueName, "ALL_MEMBER");
					if (All == null)
					{
						if (int.Parse(DataAccessor.GetLevelProp(Connection, mbr.Item.UniqueName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture) > 0)
						{
							string HighestLevelUniqueName = DataAccessor.GetLevelProp(Connection, dim.UniqueName, 0, "LEVEL_UNIQUE_NAME");
							member = new MemberSelection(DataAccessor.InitLevel(Connection, HighestLevelUniqueName));
						}
					}
					else
					{
						member = new MemberSelection(DataAccessor.InitMember(Connection, All), MemberSelectionType.Member, 0);
					}

					if (member != null)
					{
						changes.ReplaceAt(member, i);
					}
				}
				else
				{
					//Only include Some/All function filters as once MemberSelectionTypes
					if ((mbr.Item is Member)
						|| mbr.IsCustom)
					{
						// Member and custom selections with an aggregating selection type are
						// switched to plain Member; other types are kept.
						switch (mbr.SelectionType)
						{
							case MemberSelectionType.Avg:
							case MemberSelectionType.Max:
							case MemberSelectionType.Med:
							case MemberSelectionType.Min:
							case MemberSelectionType.Stdev:
							case MemberSelectionType.Sum:
							case MemberSelectionType.Count:
							case MemberSelectionType.Aggregate:
								{
                                    changes.UpdateAt(MemberSelectionType.Member, i);
									break;
								}
						}
					}
				}
			}
			return changes;
		}

		/// <summary>
		/// Efficiently generates Mdx to evaluate a searched case expression
		/// </summary>
		/// <param name="caseExpr"></param>
		/// <returns></returns>
		static string GenerateCaseMdx(Query q, SearchedCaseExpression caseExpr)
		{
            // A searched CASE is emitted only for two or more cases and when the provider supports
            // it. Otherwise the cases become nested IIFs.
            if (caseExpr.Cases.Count > 1 && q.DataEngine.GetProviderSupportsProp(q.Report.Connection, "SEARCHED_CASE"))
            {
				StringBuilder cases = new StringBuilder();
                cases.Append(" CASE ");
                foreach (KeyValuePair<string, string> item in caseExpr.Cases)
                {
                    cases.Append(" WHEN " + item.Key + " THEN " + item.Value);
                }
                if (!caseExpr.Else.IsNullOrEmpty())
                {
                    cases.Append(" ELSE " + caseExpr.Else);
                }
                cases.Append(" END ");
				return cases.ToString();
            }
            else
            {
                StringBuilder iif = new StringBuilder();
                foreach (KeyValuePair<string, string> item in caseExpr.Cases)
                {
                    // For cases (c1,v1),(c2,v2) with else E this yields IIF(c1, v1, IIF(c2, v2,
                    // E)); without an else, NULL closes the chain. One closing bracket is appended
                    // per case.
                    iif.Append("IIF(" + item.Key + ", " + item.Value + ", ");
                }
                if (caseExpr.Else.IsNullOrEmpty())
                {
                    iif.Append(" NULL " + caseExpr.Else);
                }
                else
                {
                    iif.Append(caseExpr.Else);
                }
                iif.Append(')', caseExpr.Cases.Count);
                return iif.ToString();
            }
		}

		static string GenerateAscendantCountMdx(Query q, AscendantCountCalculatedMember asc)
		{
            // The ascendant list is registered as a named set. The result counts how many of the
            // current member's ascendants belong to it.
            MemberListSet AscendantsSet = new MemberListSet(q);
            AscendantsSet.Members = asc.Ascendants;
            AscendantsSet.RegisterWithSet();

			return
				"Count(Intersect(Ascendants(" + asc.Hierarchy + ".CurrentMember), " + AscendantsSet.WithSetName + "))";
		}

        static string AncestorPositionMdx(Query q, AncestorPositionComparerCalculatedMember ancPos)
        {
			// The compared member's hierarchy and level fix where Ancestor looks.
			var dimProps = q.DataEngine.GetMemberProps(q.Report.Connection, ancPos.CompareMember );
			string Hierarchy = dimProps[ "HIERARCHY_UNIQUE_NAME" ];
			string Level = dimProps[ "LEVEL_UNIQUE_NAME" ] ;

			BetweenFunction FilterMdx = new BetweenFunction(q);

			string p;
			// Each operator becomes a set on the compared member's level. For example, LessThan
			// runs from the level start given by BetweenFunction up to the member's PrevMember,
			// and GreaterThanOrEqualTo runs from the member to the level end.
			switch (ancPos.Comparison)
			{
				case ComparisonOperators.EqualTo:
					p = "{" + ancPos.CompareMember + "}";
					break;

				case ComparisonOperators.LessThan:
					p = "{ " + FilterMdx.GetBlankFromMdx(ancPos.CompareMember) + " : " + ancPos.CompareMember + ".PrevMember }";
					break;

				case ComparisonOperators.LessThanOrEqualTo:
					p = "{ " + FilterMdx.GetBlankFromMdx(ancPos.CompareMember) + " : " + ancPos.CompareMember + " }";
					break;

				case ComparisonOperators.GreaterThan:
					p = "{ " + ancPos.CompareMember + ".NextMember : " + FilterMdx.GetBlankToMdx(ancPos.CompareMember) + " }";
					break;

				case ComparisonOperators.GreaterThanOrEqualTo:
					p = "{ " + ancPos.CompareMember + " : " + FilterMdx.GetBlankToMdx(ancPos.CompareMember) + " }";
					break;

				default:
					throw new ArgumentException("Invalid AncestorPositionComparerCalculatedMember.Comparison");
			}

			StringFunction TempSet = new StringFunction(q);
			TempSet.SetDefinition = p;
			TempSet.RegisterWithSet();

            // Ancestor returns one member, so the count is 1 when the current member's ancestor at
            // that level falls in the registered set and 0 otherwise.
            return "Count(Intersect({Ancestor(" + Hierarchy + ".CurrentMember, " + Level + ")}, " + TempSet.WithSetName + "))";
        }

		static string AbsMdx(Query q, AbsMember abs)
		{
			// Native Abs is used when supported. Otherwise [M] becomes IIf([M] < 0, -[M], [M]).
			if (q.DataEngine.GetProviderSupportsProp(q.Report.Connection, "ABS"))
			{
				return "Abs(" + abs.UniqueName + ")";
			}
			else
			{
				return "IIf(" + abs.UniqueName + " < 0, -" + abs.UniqueName + ", " + abs.UniqueName + ")";
			}
		}
    }
}
