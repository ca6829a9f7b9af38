/*
 * Computes one aggregated number for a calculated cell. It puts each aggregate member in turn into
 * the calculated position of its tuple, reads that cell through the execution reader, and folds
 * the results into a count, sum, minimum and maximum. The caller's arrays are copied first, so
 * these substitutions never leak back into them.
 */
using System;
using TalmeVio.Data.MultidimensionalQuery.CalculationReaders;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	internal class AggregateResolver<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		private readonly CalculationReaderBase<TMember, TKey> _reader;

		/// <summary>
		/// The reader passed to the constructor must be a CalculationExecutionReader, or this cast
		/// throws.
		/// </summary>
		protected CalculationExecutionReader<TMember, TKey> Reader => (CalculationExecutionReader<TMember, TKey>)_reader;

		public AggregateResolver(CalculationReaderBase<TMember, TKey> reader)
		{
			_reader = reader;
		}

		internal CellInfo Calculate(
			AggregateCalculation<TMember, TKey> agg,
			int[] cellCoords,
			TMember[] filters,
			TMember[][] tuples,
			int calcAxIdx,
			int calcMemIdx,
			int depth
		)
		{
			// Only the calculated axis's tuple is cloned, because it is the only one written; the
			// other axis tuples stay shared in tuplesCopy.
			var tuple = tuples[calcAxIdx];
			var tupleCopy = new TMember[tuple.Length];
			Array.Copy(tuple, tupleCopy, tuple.Length);

			var tuplesCopy = new TMember[tuples.Length][];
			Array.Copy(tuples, tuplesCopy, tuples.Length);
			tuplesCopy[calcAxIdx] = tupleCopy;

			var cellCoordsCopy = new int[cellCoords.Length];
			Array.Copy(cellCoords, cellCoordsCopy, cellCoords.Length);

			double? sum = null;
			var noOfMems = 0;
			var valueCount = 0;
			var min = double.MaxValue;
			var max = double.MinValue;

			foreach (var mem in agg.Members)
			{
				tupleCopy[calcMemIdx] = mem;
				var cellsetAxIdx = Reader.GetCellsetAxisIndexOfTuple(calcAxIdx, tupleCopy);
				cellCoordsCopy[calcAxIdx] = cellsetAxIdx;

				var val = Reader.GetCell(cellCoordsCopy, filters, tuplesCopy, depth).Number;

				sum = sum.Add(val);
				// Count includes members whose cell is null, while valueCount does not. For values
				// 2, null and 4, Count gives 3, Min 2, Max 4, and Average divides by 2.
				noOfMems++;

				if (val.HasValue)
				{
					min = Math.Min(min, val.Value);
					max = Math.Max(max, val.Value);
					valueCount++;
				}
			}

			var nval = agg.Aggregate switch
			{
				AggregateTypes.Count =>
					(double?)noOfMems,

				AggregateTypes.Average =>
					valueCount == 0 ? null : sum / valueCount,

				AggregateTypes.Min =>
					valueCount <= 0 ? (double?)null : min,

				AggregateTypes.Max =>
					valueCount <= 0 ? (double?)null : max,

				_ =>
					sum,
			};

			return new CellInfo(-1, nval, null, null);
		}
	}
}
