/*
 * Shared machinery for readers that walk the cells of a report query and deal with the calculated
 * members found there. Derived readers supply the axis numbers, the dimensionality, the tuples for
 * each axis and the handling of a cell. The base caches the dimensionality, builds aggregate and
 * MDX resolvers that call back into the reader, counts tuples and cells, and picks the calculation
 * with the highest solve order for a cell. InitResolvers needs Convertor to be set first, and it
 * must run before either resolver is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.MultidimensionalQuery.Convertors;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
	internal abstract class CalculationReaderBase<TMember, TKey>
		where TMember: IMember<TKey> where TKey: IEquatable<TKey>
	{
		protected AggregateResolver<TMember, TKey> _aggregateResolver;
		protected MdxResolver<TMember, TKey> _mdxResolver;
		protected string[] _filterDimensionality;
		protected TMember[] _filters;

		internal ReportToTupleQueryConvertor<TMember, TKey> Convertor { get; private set; }

		private string[][] _dimensionality;

		protected abstract IEnumerable<int> ReportAxisNumbers { get; }
		protected abstract string[][] GetDimensionality();
		protected abstract IEnumerable<TMember[]> GetAxisTuples(int axNo);
		internal abstract CellInfo GetCell(TMember[] filters, TMember[][] tuples, Dictionary<string, TMember> additionalFilters, int depth);

		/// <summary>
		/// Depth cap for nested calculation; the requirements reader throws once depth exceeds 32.
		/// </summary>
		protected const int StackOverflowLimit = 32;

		internal CalculationReaderBase(ReportToTupleQueryConvertor<TMember, TKey> convertor, TMember[] filters)
		{
			Convertor = convertor;
			_filters = filters;
		}

		/// <summary>
		/// Reading Dimensionality here calls the derived GetDimensionality, so an override must
		/// already work when a derived constructor calls this.
		/// </summary>
		protected void InitResolvers()
		{
			_filterDimensionality = Convertor.GetFilterDimensionality();
			_aggregateResolver = new AggregateResolver<TMember, TKey>(this);
			_mdxResolver = new MdxResolver<TMember, TKey>(this, _filterDimensionality, Dimensionality, null);
		}

		/// <summary>
		/// Gets the dimension names - the actual dimensions of the 
		/// members specified on the axis. We don't want to use PairedDimensions when using this.
		/// Used in the MDX resolver to correctly generate the MDX so that it errors when it should.
		/// </summary>
		protected string[][] Dimensionality
		{
			get
			{
				// Computed once and cached; a null result would be recomputed on every read.
				if (_dimensionality == null)
				{
					_dimensionality = GetDimensionality();
				}

				return _dimensionality;
			}
		}

		private IEnumerable<TMember> GetAdditionalDimensionMembers(string dimension)
		{
			if (Convertor.MembersForResultsCellset.TryGetValue(dimension, out var members))
			{
				return members;
			}

			return Enumerable.Empty<TMember>();
		}

		/// <summary>
		/// With tuple queries the distinct stored tuples are returned. Otherwise each dimension's
		/// members are joined with any extra members for that dimension from
		/// MembersForResultsCellset, deduplicated, and crossjoined. For example, dimensions with 2
		/// and 3 members give 6 tuples.
		/// </summary>
		protected IEnumerable<TMember[]> GetAxisTuplesForResults(int axNo, bool reuseOutputArray)
		{
			AxisConvertor<TMember, TKey> axis = Convertor.ReportConvertor.Axes[axNo];

			if (axis.UseTuplesForQuery)
			{
				return axis.TuplesForResults.Distinct(Convertor.MemberArrayEqualityComparer);
			}
			else
			{
				return
					axis.MembersForResults
					.Select(td => td.Item2.Concat(GetAdditionalDimensionMembers(td.Item1)).Distinct(Convertor.MemberEqualityComparer))
					.ToList()
					.Crossjoin(reuseOutputArray);
			}
		}

		/// <summary>
		/// The count is the product of the distinct member counts of each dimension, so 2 and 3
		/// members give 6, and an axis with no dimensions gives 1. Extra members from
		/// MembersForResultsCellset are not counted here.
		/// </summary>
		protected int GetAxisTupleCount(int axNo)
		{
			AxisConvertor<TMember, TKey> axis = Convertor.ReportConvertor.Axes[axNo];

			if (axis.UseTuplesForQuery)
			{
				return axis.TuplesForResults.Count();
			}
			else
			{
				return
					axis.MembersForResults
					.Select(dim => dim.Item2.Distinct(Convertor.MemberEqualityComparer))
					.Aggregate(1, (count, mems) => count * mems.Count());
			}
		}
		/// <summary>
		/// The total is a long product of the tuple counts over ReportAxisNumbers, and it is 1 when
		/// there are no axes.
		/// </summary>
		protected long GetCellsetCellCount()
		{
			return ReportAxisNumbers
					.Select(axNo => GetAxisTupleCount(axNo))
					.Aggregate(1L, (count, tupleCount) => count * tupleCount);
		}

		/// <summary>
		/// Returns the calculation with the highest SolveOrder, along with its position. A tuple
		/// index of -1 means the member index refers to a filter. Ties keep the first one found, so
		/// filters win over axes at equal solve order. Null filters are skipped, but axis members
		/// are not. With no calculation the result is (null, -1, -1).
		/// </summary>
		protected (Calculation, int, int) GetNextCalculationForCell(TMember[] filters, TMember[][] tuples)
		{
			Calculation ret = null;
			int retTuple = -1;
			int retMember = -1;

			for (int f = 0; f < filters.Length; ++f)
			{
				if (!Convertor.IsNull(filters[f]))
				{
					if (Convertor.Calculations.TryGetValue(filters[f], out Calculation calc))
					{
						if ((ret == null) || (calc.SolveOrder > ret.SolveOrder))
						{
							retTuple = -1;
							retMember = f;
							ret = calc;
						}
					}
				}
			}
			for (int a = 0; a < tuples.Length; ++a)
			{
				for (int t = 0; t < tuples[a].Length; ++t)
				{
					if (Convertor.Calculations.TryGetValue(tuples[a][t], out Calculation calc))
					{
						if ((ret == null) || (calc.SolveOrder > ret.SolveOrder))
						{
							retTuple = a;
							retMember = t;
							ret = calc;
						}
					}
				}
			}

			return (ret, retTuple, retMember);
		}
	}
}
