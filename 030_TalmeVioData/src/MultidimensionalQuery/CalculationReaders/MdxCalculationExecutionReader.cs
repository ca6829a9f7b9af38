/*
 * An execution reader that calculates MDX values into its own Cellset instead of an external
 * handler. It forwards axis members to that Cellset, counts any calculated filter member as
 * calculated, and computes MDX cells through the resolver in value mode. Reaching an aggregate
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.MultidimensionalQuery.Convertors;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
	internal class MdxCalculationExecutionReader<TMember, TKey> : CalculationExecutionReader<TMember, TKey>
		where TMember: IMember<TKey> where TKey: IEquatable<TKey>
	{
		Cellset<TMember, TKey> _calculatedCellset;
		internal Cellset<TMember, TKey> CalculatedCellset => _calculatedCellset;

		internal MdxCalculationExecutionReader(ReportToTupleQueryConvertor<TMember, TKey> convertor, TMember[] filters,
				Cellset<TMember, TKey> cellset, Cellset<TMember, TKey> cellsetWithCalculationAxis) :
			base(convertor, filters, cellset, cellsetWithCalculationAxis, new Cellset<TMember, TKey>(convertor, null))
		{
			// We want to resolve hierarchy keys without Ended etc.
			// Use a Cellset so that they are for the nodes in the order we want.
			_calculatedCellset = (Cellset<TMember, TKey>)(object)_handler;
		}

		protected override IEnumerable<TMember[]> GetAxisTuples(int axNo)
		{
			// Passes false for reuseOutputArray, whereas the requirements reader passes true.
			return GetAxisTuplesForResults(axNo, false);
		}

		protected override void OnAxes(MemberInfo<TMember> mem)
		{
			_calculatedCellset.OnAxes(mem);
		}

		protected override bool HasCalculatedFilter(TMember[] filters)
		{
			// Null filter members are skipped; any other member found in Calculations, of any
			// kind, counts.
			return filters.Any(f => (!Convertor.IsNull(f)) && Convertor.Calculations.ContainsKey(f));
		}

		protected override CellInfo CalculateMdx(TMember[] filters, TMember[][] tuples, int depth, MdxCalculation mdx)
		{
			return _mdxResolver.CalculateCell(mdx.Mdx, filters, tuples, depth, CalcualtionModes.CalculateValues);
		}

		protected override CellInfo CalculateAggregate(int[] cellCoords, TMember[] filters, TMember[][] tuples, int depth, int calcAxIdx, int calcMemIdx, AggregateCalculation<TMember, TKey> agg)
		{
			// Aggregates are not allowed during MDX calculation, so reaching one throws.
			throw new InvalidOperationException("Found Aggregate during MDX calculation");
		}
	}
}
