/*
 * Builds MDX text for set expressions that wrap an inner set in a function call.
 * AddCalculatedMembersFunction adds the AddCalculatedMembers wrapper only when the provider
 * reports support for it. AggregateFunctionBase writes its FunctionName around the inner set plus
 * an optional slice tuple. When WriteAsWithMember is set, it registers that text with the query as
 * a named member and writes only the name. AggregateFunction.Create picks Eval instead of
 * Aggregate for IcCube reports that ask for it. The other subclasses differ only in the function
 * name they pass.
 */
using System.Linq;
using System.Text;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class AddCalculatedMembersFunction : MdxSetFunction
	{
		internal AddCalculatedMembersFunction(Query query)
			: base(query)
		{
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			// Provider support is queried on every write, so the result follows the report's
			// current connection.
			bool supportsCalculatedMembers = m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "ADDCALCULATEDMEMBERS");


			if (supportsCalculatedMembers)
			{
				sbMdx.Append(" AddCalculatedMembers ( ");
			}

			// The inner set is always written, so without support the set passes through with no
			// wrapper.
			InnerSet.WriteMdx(sbMdx);

			if (supportsCalculatedMembers)
			{
				sbMdx.Append(" ) ");
			}
		}
	}

	internal abstract class AggregateFunctionBase : MdxSetFunction
	{
		#region Constructors

		internal AggregateFunctionBase(Query query, string function)
			: base(query)
		{
			FunctionName = function;
		}

		#endregion

		#region Properties
		internal string FunctionName { get; private set; }

		internal string Hierarchy { get; set; }

		internal bool WriteAsWithMember { get; set; }

		internal string WithMemberName { get; set; }

		internal TalmeVio.Data.ReportDefinition.DimensionCollection Slice { get; set; }

		#endregion

		protected override void WriteSet(StringBuilder sbMdx)
		{
			if (WriteAsWithMember)
			{
				// A separate builder is needed because the aggregate text becomes the member's
				// definition instead of going into sbMdx.
				StringBuilder sbMdxMembers = new StringBuilder();
				WriteSetImpl(sbMdxMembers);

				var withMemberName = m_Query.DataEngine.FixMemberName(WithMemberName, Hierarchy);

				// For example, with FunctionName "Sum", the query receives " Sum( set ) " under
				// the fixed name, and sbMdx gets only that name.
				m_Query.RegisterWithMember(Hierarchy, withMemberName, sbMdxMembers.ToString(), true);
				sbMdx.Append(withMemberName);
			}
			else
			{
				WriteSetImpl(sbMdx);
			}
		}

		private void WriteSetImpl(StringBuilder sbMdx)
		{
			sbMdx.Append(" " + FunctionName + "( ");
			InnerSet.WriteMdx(sbMdx);
			WriteNumericExpression(sbMdx);
			sbMdx.Append(" ) ");
		}

		protected virtual void WriteNumericExpression(StringBuilder sbMdx)
		{
			// The comma and slice tuple are added only for a non-empty slice, so with Slice null
			// the output is " Sum( set ) ".
			if (Slice != null && Slice.Count > 0)
			{
				sbMdx.Append(",");
				AddTupleClauseWithMeasure(sbMdx, Slice, false);
			}
		}
	}

	internal class AggregateFunction : AggregateFunctionBase
	{
		/// <summary>
		/// The constructor is private, so callers must go through Create, which may return the Eval
		/// variant instead.
		/// </summary>
		private AggregateFunction(Query query)
			: base(query, "Aggregate")
		{
		}

		protected AggregateFunction(Query query, string functionName)
			: base(query, functionName)
		{
		}

		internal static AggregateFunction Create(Query query)
		{
			if (query.ServerType == ServerTypes.IcCube && query.Report.UseEvalForAggregates)
			{
				return new IcCubeEvalFunction(query);
			}

			return new AggregateFunction(query);
		}

		private class IcCubeEvalFunction : AggregateFunction
		{
			internal IcCubeEvalFunction(Query query)
				: base(query, "Eval")
			{
			}

			/// <summary>
			/// Extends the base behaviour: with no slice, the measures hierarchy's current member
			/// is passed; with a slice, the base slice tuple is written.
			/// </summary>
			protected override void WriteNumericExpression(StringBuilder sbMdx)
			{
				if (Slice == null || Slice.Count == 0)
				{
					// The measures hierarchy name is read from the cube, so " Eval( set ,
					// [Measures].CurrentMember ) " is written when the hierarchy is [Measures].
					string measuresUniqueName = m_Query.DataEngine.GetCubeProp(m_Query.Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
					sbMdx.Append(", " + measuresUniqueName + ".CurrentMember");
				}
				else
				{
					base.WriteNumericExpression(sbMdx);
				}
			}
		}
	}

	internal class SumFunction : AggregateFunctionBase
	{
		internal SumFunction(Query query)
			: base(query, "Sum")
		{
		}
	}

	internal class AverageFunction : AggregateFunctionBase
	{
		internal AverageFunction(Query query)
			: base(query, "Avg")
		{
		}
	}

	internal class MinimumFunction : AggregateFunctionBase
	{
		internal MinimumFunction(Query query)
			: base(query, "Min")
		{
		}
	}

	internal class MaximumFunction : AggregateFunctionBase
	{
		internal MaximumFunction(Query query)
			: base(query, "Max")
		{
		}
	}

	internal class CountFunction : AggregateFunctionBase
	{
		internal CountFunction(Query query)
			: base(query, "Count")
		{
		}
	}
}
