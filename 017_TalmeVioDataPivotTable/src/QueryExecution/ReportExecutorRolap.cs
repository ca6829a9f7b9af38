/*
 * Runs a report against a relational source. Instead of filtering loaded data, it turns Search set
 * functions into where clauses keyed by field name and hands them to a RolapPivotBuilder once
 * dimension members are calculated. It then remaps measure indexes to the aggregates that builder
 * actually created. ApplySets records the member set being applied, so all searches within one
 * call share a single And clause, which is dropped when the call ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;
using static TalmeVio.Data.Relational.AggregateQuery;
using TalmeVio.Collections;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
	internal class ReportExecutorRolap : ReportExecutor
	{
		/// <summary>
		/// Indexed by the metadata's measure position; holds the builder's aggregate position, or
		/// -1 when no aggregate was built for that measure.
		/// </summary>
		int[] _rolapMeasureIndexMap = null;
		Dictionary<string, WhereClauseBase> _wheres;
		NReco.PivotData.PivotData _slicableData;
		MemberSet _currentMemSet;
		LogicalClause _currentAndClause;

		internal ReportExecutorRolap(DataAccessor accessor, Report rep)
			: base(accessor, rep)
		{
			_wheres = new Dictionary<string, WhereClauseBase>();
		}

		protected override NReco.PivotData.PivotData Data
		{
			get { return _slicableData; }
		}

		protected override int GetMeasure(DimensionCollection slice)
		{
			int i = base.GetMeasure(slice);
			// Turns the base class's metadata measure index into the column of the built pivot
			// data; a measure with no aggregate gives -1.
			return _rolapMeasureIndexMap[i];
		}

		
		protected override void InitReader(Reader reader, Access.QueryReaderHandler handler, string[][] reportAxes)
		{
			base.InitReader(reader, handler, reportAxes);
			reader._rolapMeasureIndexMap = _rolapMeasureIndexMap;
		}

		protected override void DimensionMembersCalculated()
		{
			// Search clauses must already be in _wheres here, because BuildPivotData below builds
			// the data from them.
			RolapPivotBuilder pb = (RolapPivotBuilder)_accessor.CreatePivotBuilder(_conn);
			pb.Wheres = _wheres;

			pb.GetSchema += _accessor.OnGetSchema;
			pb.GetCalculationDataType += _accessor.OnGetCalculationDataType;
			pb.GetDataReader += _accessor.OnGetDataReader;
			_slicableData = pb.BuildPivotData(_report);

			var md = _accessor.GetPivotMetadata(_report.Connection);

			// Initialise the map to a list of -1 (to indicate none yet assigned)
			_rolapMeasureIndexMap = Enumerable.Repeat(-1, md.MeasureMetadata.Count).ToArray();

			// Set the correct measure index values
			for (int j = 0; j < pb.AggregatesCreated.Length; j++)
			{
				// E.g. with three measures and AggregatesCreated = [2, 0], the map becomes [1, -1,
				// 0].
				_rolapMeasureIndexMap[pb.AggregatesCreated[j]] = j;
			}
		}

		/// <summary>
		/// An all-null slice of full dimension length fixes no dimension, so the view covers
		/// everything the builder returned.
		/// </summary>
		protected override void GetFilteredData(string[][] reportAxes)
		{
			// No real need to filter ROLAP
            _filteredData = new PivotDataView(_slicableData, new object[_slicableData.Dimensions.Length], _cellset);
		}

		protected override List<object> ApplySets(DataAccessor.HierarchyMetadata m, MemberSet memset, List<object> members, AxisContext context)
		{
			try
			{
				// GetSetProcessor reads the combination mode from this while the base class
				// applies the sets.
				_currentMemSet = memset;
				return base.ApplySets(m, memset, members, context);
			}
			finally
			{
				// Clearing both makes the next ApplySets start a fresh And clause instead of
				// appending to this one.
				_currentMemSet = null;
				_currentAndClause = null;
			}
		}

		protected override ISetFunctionProcessor GetSetProcessor(string[] hierarchies, SetFunction setFunc, AxisContext context)
		{
			if (setFunc is Search)
			{
				Search search = setFunc as Search;

				// Only the first search in an ApplySets call creates the clause; later searches in
				// the same call skip this block and add to it.
				if (_currentAndClause == null)
				{
					// First one

					LogicalClause lc = new LogicalClause(LogicalTypes.And);

					string key = Metadata.HierarchyMetadata[hierarchies[0]].Field.Name;

					WhereClauseBase wc;
					// If an earlier call already filtered this field, both clauses are wrapped in
					// a CombinationClause, which uses the member set's mode, or Intersection when
					// there is no set.
					if (_wheres.TryGetValue(key, out wc))
					{
						var and = new CombinationClause
						{
							CombinationMode = _currentMemSet?.CombinationMode ?? SetFunctionCombinationModes.Intersection
						};
						and.Clauses.Add(lc);
						and.Clauses.Add(wc);
						_wheres[key] = and;
					}
					else
					{
						_wheres.Add(key, lc);
					}

					// Remember the and clause for additional clauses in the axis
					_currentAndClause = lc;
				}

				// Apply the clauses to this current clause
				_currentAndClause.Clauses.Add(new SearchClause
				{
					CaseSensitivity = search.CaseSensitivity,
					SearchStringType = search.SearchStringType,
					Text = search.Text.Value
				});

				// The where clause does the search in the query, so the members pass through
				// unchanged.
				return new PassthroughProcessor();
			}

			return base.GetSetProcessor(hierarchies, setFunc, context);
		}
	}
}
