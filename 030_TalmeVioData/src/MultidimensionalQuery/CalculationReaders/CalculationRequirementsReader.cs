/*
 * Walks the query's cells without fetching values, to collect the hierarchy members and axis
 * tuples that MDX calculations need. ReadAll crossjoins the axis tuples. For each cell whose
 * filters or tuples hold a calculation, GetCell records the non-calculated members in
 * HierarchyKeys and whole tuples in TupleKeys. It then runs the top-solve-order MDX calculation
 * through the resolver in gather mode, which can call back in at a greater depth. If no filter or
 * tuple holds an MDX calculation, QueryHasMdxCalculations becomes false and nothing is recorded. A
 * dummy calculated member fills unselected positions and is never recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.MultidimensionalQuery.Convertors;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
	internal class CalculationRequirementsReader<TMember, TKey> : CalculationReaderBase<TMember, TKey>
		where TMember: IMember<TKey> where TKey: IEquatable<TKey>
	{
		public Dictionary<string, HashSet<TMember>> HierarchyKeys { get; internal set; }
		public Dictionary<Axes, HashSet<TMember[]>> TupleKeys { get; internal set; }

		public bool QueryHasMdxCalculations { get; private set; } = true; // Default to true. We set it to false if we can when found to be false in reading.

		/// <summary>
		/// One flag per axis position, taken from UseTuplesForQuery; FoundTuple records tuples only
		/// for flagged axes.
		/// </summary>
		private readonly bool[] AxisUsesTuples;

		/// <summary>
		/// Placeholder member used for positions without a selection; FoundMember and FoundTuple
		/// skip it.
		/// </summary>
		private readonly TMember _dummyMember;

		/// <summary>
		/// Result of CheckFiltersForCalcs for the reader's own filters, set in ReadAll and reused
		/// by ExecuteCell when it is given that same array.
		/// </summary>
		protected bool _filterHasCalc = false;

		internal CalculationRequirementsReader(ReportToTupleQueryConvertor<TMember, TKey> convertor, TMember[] filters) :
			base(convertor, filters)
		{
			InitResolvers();

			HierarchyKeys = new Dictionary<string, HashSet<TMember>>();
			TupleKeys = new Dictionary<Axes, HashSet<TMember[]>>();

			AxisUsesTuples = (from a in Convertor.ReportConvertor.Axes select a.UseTuplesForQuery).ToArray();

			_dummyMember = Convertor.CreateCalculatedMember("Dummy", default(TMember));
		}

		/// <summary>
		/// Finds the last axis with any dimensionality, then yields axis positions in order and
		/// stops after it, so trailing empty axes are dropped. For example, if axes 0 and 1 have
		/// dimensions and axis 2 has none, it yields 0 and 1. If no axis has dimensions, it yields
		/// nothing.
		/// </summary>
		protected override IEnumerable<int> ReportAxisNumbers
		{
			get
			{
				int lastAxis = -1;
				for (int ax = Convertor.ReportConvertor.Axes.Count - 1; ax >= 0; --ax)
				{
					if (Convertor.ReportConvertor.Axes[ax].Dimensionality.Any())
					{
						lastAxis = ax;
						break;
					}
				}

				foreach (AxisConvertor<TMember, TKey> axis in Convertor.ReportConvertor.Axes)
				{
					int axNo = Axis.GetAxisPosition(axis.Axis.ID);

					if (axNo > lastAxis)
					{
						break;
					}

					yield return axNo;
				}
			}
		}

		protected override string[][] GetDimensionality()
		{
			return (from axNo in ReportAxisNumbers
					select Convertor.ReportConvertor.Axes[axNo].Dimensionality.ToArray())
					.ToArray();
		}

		protected override IEnumerable<TMember[]> GetAxisTuples(int axNo)
		{
			return GetAxisTuplesForResults(axNo, true);
		}

		internal void ReadAll()
		{
			IEnumerable<TMember[]>[] axesTuples = (from axNo in ReportAxisNumbers
												   select GetAxisTuples(axNo)).ToArray();

			// Holds one flag per axis and tuple index, telling whether that tuple contains an MDX
			// calculation.
			bool[][] axesTuplesHasCalc = (from ax in axesTuples
										  select (from tup in ax select HasMdxCalc(tup)).ToArray()).ToArray();

			// If neither the filters nor any axis tuple has an MDX calculation, reading stops
			// early and nothing is gathered.
			if (!_filters.Any(f => IsMdxCalc(f)))
			{
				if (!axesTuplesHasCalc.Any(ax => ax.Any(b => b)))
				{
					QueryHasMdxCalculations = false; // No MDX calcs - execute
					return;
				}
			}

			// Used with GetCoordinatesFromTotalSizes to turn the running cell position into one
			// tuple index per axis.
			int[] totalAxisSizes = QueryReaderHandler.GetTotalSizes((from ax in axesTuplesHasCalc select ax.Length).ToArray());

			// Besides returning a flag, this records every non-null filter member in
			// HierarchyKeys.
			_filterHasCalc = CheckFiltersForCalcs(_filters);

			// The axes are crossjoined in reverse order, and the loop below puts them back in
			// forward order in tempTuples.
			IEnumerable<TMember[]>[] reverseAxesTuples = Enumerable.Reverse(axesTuples).ToArray();
			TMember[][] tempTuples = new TMember[axesTuples.Length][];

			int cellPos = 0;
			foreach (TMember[][] tuplesForCell in reverseAxesTuples.Crossjoin(true))
			{
				int[] coordinates = QueryReaderHandler.GetCoordinatesFromTotalSizes(totalAxisSizes, cellPos);

				// Calculations in the filters force every cell to be read; otherwise only cells
				// where some axis tuple has an MDX calculation are read.
				if (_filterHasCalc || HasMdxCalc(axesTuplesHasCalc, coordinates))
				{
					for (int a = 0; a < tempTuples.Length; ++a)
					{
						// With two axes, tempTuples[0] takes tuplesForCell[1] and tempTuples[1]
						// takes tuplesForCell[0].
						tempTuples[a] = tuplesForCell[tuplesForCell.Length - (a + 1)];
					}

					// The returned CellInfo is ignored; only the members recorded along the way
					// matter.
					GetCell(_filters, tempTuples, additionalFilters: null, depth: 0);
				}

				++cellPos;
			}

			// QueryHelper insists a number of rows are returned from the Cellset.
			// This isn't necessarily the same as the number of dimensions on the axes, because those dimensions may not have any hierarchies selected.
			// If that happens we need to get any MDX calcs explicitly.

			// I.E. your filters were all calculations and none of your dimensions had hierarchies + there were calcs

			if (cellPos == 0 && Convertor.HierarchiesShowAllMembersIfNoSelections)
			{
				IterateCellsForNoSelections();
			}
		}

		/// <summary>
		/// True if, on any axis, the tuple at that cell's coordinate was flagged as holding an MDX
		/// calculation.
		/// </summary>
		private bool HasMdxCalc(bool[][] axesTuplesHasCalc, int[] coords)
		{
			for (int a = 0; a < axesTuplesHasCalc.Length; ++a)
			{
				if (axesTuplesHasCalc[a][coords[a]])
				{
					return true;
				}
			}

			return false;
		}

		private bool HasMdxCalc(IEnumerable<TMember[]> tuples)
		{
			return tuples.Any(tuple => HasMdxCalc(tuple));
		}

		private bool HasMdxCalc(TMember[] tuple)
		{
			return tuple.Any(member => IsMdxCalc(member));
		}

		/// <summary>
		/// Aggregate calculations give false; only members that resolve to an MdxCalculation count.
		/// </summary>
		private bool IsMdxCalc(TMember mem)
		{
			return
				(!Convertor.IsNull(mem)) &&
				(Convertor.IsCalculation(mem.Key, out TMember calcKey)) &&
				(Convertor.Calculations[calcKey] is MdxCalculation);
		}

		/// <summary>
		/// Executes one cell made only of dummy members. Then, for each axis that uses dimension
		/// selections, it puts each calculated member into its dimension slot one at a time,
		/// executes, and puts the dummy back.
		/// </summary>
		private void IterateCellsForNoSelections()
		{
			TMember[][] tuple = (from axDims in Dimensionality
								 select
								 (from _ in axDims
								  select _dummyMember).ToArray()).ToArray();

			ExecuteCell(_filters, tuple, additionalFilters: null, depth: 0);

			foreach (int axNo in ReportAxisNumbers)
			{
				var axis = Convertor.ReportConvertor.Axes[axNo];

				if (axis.Axis.UsingDimensionSelections)
				{
					for (int d = 0; d < axis.DimensionConvertors.Count; ++d)
					{
						foreach (TMember mem in axis.DimensionConvertors[d].MembersForResults)
						{
							if (Convertor.Calculations.ContainsKey(mem))
							{
								tuple[axNo][d] = mem;
								ExecuteCell(_filters, tuple, additionalFilters: null, depth: 0);

								tuple[axNo][d] = _dummyMember; // Back to default.
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// All the work is in ExecuteCell's side effects; the returned CellInfo is a placeholder
		/// with position -1.
		/// </summary>
		internal override CellInfo GetCell(TMember[] filters, TMember[][] tuples, Dictionary<string, TMember> additionalFilters, int depth)
		{
			ExecuteCell(filters, tuples, additionalFilters, depth);

			return new CellInfo(-1, null, null, null);
		}

		/// <summary>
		/// Checks for cancellation, enforces the depth cap, and records the cell's members. It
		/// calculates only when the filters, tuples or additional filters hold a calculation.
		/// </summary>
		private void ExecuteCell(TMember[] filters, TMember[][] tuples, Dictionary<string, TMember> additionalFilters, int depth)
		{
			Convertor.CheckCancelled();

			if (depth > StackOverflowLimit)
			{
				// We don't log this 'application level' error as it isn't serious
				throw new StackOverflowException("Stack Overflow while calculating at " + tuples.SelectMany(ax => ax).Select(x => x.Caption).Join(","));
			}

			bool calcsFound;

			// Checks by reference: the reader's own filters reuse the cached flag, while changed
			// filters from nested calls are scanned and recorded again.
			if (_filters == filters)
			{
				calcsFound = _filterHasCalc;
			}
			else
			{
				calcsFound = CheckFiltersForCalcs(filters);
			}

			var dim = Dimensionality;
			for (int a = 0; a < dim.Length; ++a)
			{
				FoundTuple(a, tuples[a]);

				for (int t = 0; t < dim[a].Length; ++t)
				{
					string hier = dim[a][t];
					TMember member = tuples[a][t];

					FoundMember(hier, member);

					// Any calculation sets the flag, including aggregates; CalculateCell then acts
					// only on MDX.
					if (Convertor.Calculations.ContainsKey(member))
					{
						calcsFound = true;
					}
				}
			}

			if (additionalFilters != null)
			{
				foreach (var pair in additionalFilters)
				{
					FoundMember(pair.Key, pair.Value);

					if (Convertor.Calculations.ContainsKey(pair.Value))
					{
						calcsFound = true;
					}
				}
			}

			if (calcsFound)
			{
				CalculateCell(filters, tuples, depth);
			}
		}

		/// <summary>
		/// _filterDimensionality is indexed in step with filters, so it must have at least as many
		/// entries as there are filters.
		/// </summary>
		private bool CheckFiltersForCalcs(TMember[] filters)
		{
			bool calcsFound = false;

			for (int f = 0; f < filters.Length; ++f)
			{
				string filterName = _filterDimensionality[f];
				TMember member = filters[f];

				if (!Convertor.IsNull(member))
				{
					FoundMember(filterName, member);

					if (Convertor.Calculations.ContainsKey(member))
					{
						calcsFound = true;
					}
				}
			}

			return calcsFound;
		}

		/// <summary>
		/// Only the top-solve-order calculation is followed; if it is an aggregate, or there is
		/// none, nothing is gathered.
		/// </summary>
		private void CalculateCell(TMember[] filters, TMember[][] tuples, int depth)
		{
			if (GetNextCalculationForCell(filters, tuples).Item1 is MdxCalculation mdxCalc)
			{
				_mdxResolver.CalculateCell(mdxCalc.Mdx, filters, tuples, depth, CalcualtionModes.GatherMembers);
			}
		}

		/// <summary>
		/// Members are grouped per hierarchy name using the member comparer, so duplicates
		/// collapse.
		/// </summary>
		private void FoundMember(string hier, TMember member)
		{
			if (Convertor.Calculations.ContainsKey(member) || Convertor.MemberEqualityComparer.Equals(member, _dummyMember))
			{
				return;
			}

			if (!HierarchyKeys.TryGetValue(hier, out HashSet<TMember> members))
			{
				members = new HashSet<TMember>(Convertor.MemberEqualityComparer);
				HierarchyKeys[hier] = members;
			}

			members.Add(member);
		}

		/// <summary>
		/// A tuple that holds any calculated or dummy member is not recorded at all.
		/// </summary>
		private void FoundTuple(int axisNo, TMember[] tuple)
		{
			if (!AxisUsesTuples[axisNo])
			{
				return;
			}

			foreach (TMember member in tuple)
			{
				// Short circuit dummy and calculations

				if (Convertor.Calculations.ContainsKey(member) || Convertor.MemberEqualityComparer.Equals(member, _dummyMember))
				{
					return;
				}
			}

			Axes axis = Axis.GetAxisEnum(axisNo);

			if (!TupleKeys.TryGetValue(axis, out var tuples))
			{
				tuples = new HashSet<TMember[]>(Convertor.MemberArrayEqualityComparer);
				TupleKeys[axis] = tuples;
			}

			tuples.Add(tuple);
		}

		/// <summary>
		/// For each MDX calculation, every member named in its MDX is recorded under the dimension
		/// that GetMemberInfoFromUserUniqueName gives for it.
		/// </summary>
		private void AddAllMdxCalcualtionMembers()
		{
			foreach (MdxCalculation mdx in Convertor.Calculations.Values.OfType<MdxCalculation>())
			{
				foreach (string uniqte in _mdxResolver.GetMembers(mdx.Mdx))
				{
					(string dimName, TMember mem) = Convertor.GetMemberInfoFromUserUniqueName(uniqte);

					FoundMember(dimName, mem);
				}
			}
		}
	}
}
