/*
 * An execution reader that writes final results to a QueryReaderHandler. Axis tuples come from the
 * query's own cellset. When the connection has level-based member aliases, each axis member's
 * caption is passed through them before it is sent to the handler. Aggregates are computed by the
 * aggregate resolver, an MDX calculation reaching this stage throws, and filters never count as
 * calculated.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.MultidimensionalQuery.Convertors;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
	internal class OutputCalculationExecutionReader<TMember, TKey> : CalculationExecutionReader<TMember, TKey>
		where TMember: IMember<TKey> where TKey: IEquatable<TKey>
	{
		private SchemaAliasByLevel _memberAliases;

		internal OutputCalculationExecutionReader(ReportToTupleQueryConvertor<TMember, TKey> convertor, TMember[] filters,
				Cellset<TMember, TKey> cellset, QueryReaderHandler handler) :
			base(convertor, filters, cellset, null, handler)
		{
			// Stays null unless member aliases exist for the connection, report HasAliases and are
			// a SchemaAliasByLevel.
			_memberAliases = 
				convertor.Accessor.Aliases.TryGetAliases(convertor.Connection, Schemas.Members, out SchemaAlias aliases) && aliases.HasAliases
				? aliases as SchemaAliasByLevel 
				: null;
		}

		protected override IEnumerable<TMember[]> GetAxisTuples(int axNo)
		{
			return Convertor.ReportConvertor.Axes[axNo].GetTuples(_cellset);
		}

		protected override void OnAxes(MemberInfo<TMember> mem)
		{
			string caption = mem.Caption;

			if (_memberAliases != null)
			{
				// Without aliases, the member's own caption goes to the handler unchanged.
				caption = _memberAliases.Resolve(mem.UniqueName, caption, mem.LevelName, mem.Properties);
			}

			_handler.OnAxes(mem.Axis, mem.DimensionIndex, mem.UniqueName, caption, mem.LevelName, mem.LevelNumber, mem.DisplayInfo, mem.Properties);
		}

		protected override bool HasCalculatedFilter(TMember[] filters)
		{
			// Always false, so filters are never handled as calculated at output time.
			return false;
		}

		protected override CellInfo CalculateMdx(TMember[] filters, TMember[][] tuples, int depth, MdxCalculation mdx)
		{
			throw new InvalidOperationException("Found MDX calculation during Output");
		}

		protected override CellInfo CalculateAggregate(int[] cellCoords, TMember[] filters, TMember[][] tuples, int depth, int calcAxIdx, int calcMemIdx, AggregateCalculation<TMember, TKey> agg)
		{
			return _aggregateResolver.Calculate(agg, cellCoords, filters, tuples, calcAxIdx, calcMemIdx, depth);
		}
	}
}
