/*
 * Collects and rewrites the worksheet ranges that feed a table query's inputs. Each public method
 * branches on the query's runtime type. ReportDefinition.Report objects handle the work
 * themselves. TabularReport objects are walked by TabularReportObjectIterator subclasses, whose
 * callbacks visit the view, calculated measures, rankings and filter items. Every other query kind
 * goes through IterateRanges, which visits parameters, connection strings, URLs and similar
 * values. The three update overloads each wrap their arguments in an IRangeUpdater and pass it to
 * one shared private walk, so listing and updating look at the same places.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Model
{
	/// <summary>
	/// Finds and updates the worksheet ranges that drive a table query.
	/// </summary>
	public static class RangeDrivenTableQueryExtensions
	{
		/// <summary>
		/// For a TabularReport, containers whose Range is null are left out of the list. Duplicates
		/// are never removed. A query type that no branch recognises yields an empty list.
		/// </summary>
		public static List<Range> GetDrivingRanges(this Data.ITableQuery query)
		{
			if (query is TabularReport tq)
			{
				return GetDrivingRanges(tq);
			}
			else if (query is Data.ReportDefinition.Report rep)
			{
				return rep.GetDrivingRanges();
			}
			else
			{
				var rngs = new List<Range>();
				// The lambda keeps only each visited container's Range. Any query kind that
				// IterateRanges does not match leaves rngs empty.
				IterateRanges(query, r => rngs.Add(r.Range));
				return rngs;
			}
			
		}

		/// <summary>
		/// Update any Range objects that reference the oSourceSheet worksheet to use the oDestSheet.
		/// </summary>
		public static void UpdateDrivingRanges(this Data.ITableQuery query, Worksheet oSourceSheet, Worksheet oDestSheet)
		{
			if (query is Data.ReportDefinition.Report rep)
			{
				rep.UpdateDrivingRanges(oSourceSheet, oDestSheet);
			}
			else
			{
				// The source and destination sheets travel inside the updater, so the shared walk
				// can apply the same change to every container it finds.
				RangeSheetUpdater u = new RangeSheetUpdater(oSourceSheet, oDestSheet);
				UpdateDrivingRanges(query, u);
			}
		}

		/// <summary>
		/// This overload branches the same way as the sheet overload, with rangeToCheck and shiftTo
		/// carried by a RangeShiftUpdater.
		/// </summary>
		public static void UpdateDrivingRanges(this Data.ITableQuery query, Range rangeToCheck, Range shiftTo)
		{
			if (query is Data.ReportDefinition.Report rep)
			{
				rep.UpdateDrivingRanges(rangeToCheck, shiftTo);
			}
			else
			{
				RangeShiftUpdater u = new RangeShiftUpdater(rangeToCheck, shiftTo);
				UpdateDrivingRanges(query, u);
			}
		}

		/// <summary>
		/// This overload also branches the same way; the sheet name and Size distance are handed to
		/// a RangeOffsetUpdater.
		/// </summary>
		public static void UpdateDrivingRanges(this Data.ITableQuery query, string sheetName, System.Drawing.Size distance)
		{
			if (query is Data.ReportDefinition.Report rep)
			{
				rep.UpdateDrivingRanges(sheetName, distance);
			}
			else
			{
				RangeOffsetUpdater u = new RangeOffsetUpdater(sheetName, distance);
				UpdateDrivingRanges(query, u);
			}
		}

		/// <summary>
		/// Overrides the base iterator's visit callbacks. Each callback appends the Range of any
		/// range-bound value it meets to Ranges, in visit order.
		/// </summary>
		private class RangeObjectIterator : TabularReportObjectIterator
		{
			/// <summary>
			/// The list is created once per iterator and handed straight back by GetDrivingRanges,
			/// so a caller receives this instance.
			/// </summary>
			public List<Range> Ranges { get; private set; }

			public RangeObjectIterator(TabularReport rep) : base(rep)
			{
				Ranges = new List<Range>();
			}

			protected override void OnReport(TabularReport rep)
			{
				// Only a view bound to a StringRangeVariable contributes; a fixed view value is
				// skipped.
				if (rep.View is StringRangeVariable variable)
				{
					AddRange(variable);
				}
			}

			protected override void OnColumn(Column column)
			{
				// Only calculated measures carry a Dax value, and it counts only when it is bound
				// to a range.
				if (column is CalculatedMeasure measure)
				{
					if (measure.Dax is StringRangeVariable variable)
					{
						AddRange(variable);
					}
				}
			}

			/// <summary>
			/// Rankings are collected here and updated by RangeObjectUpdateIterator.OnRanking.
			/// </summary>
			protected override void OnRanking(TableRanking ranking)
			{
				// IsTop and Count are tested separately, so one ranking can add zero, one or two
				// ranges.
				if (ranking.IsTop is BoolRangeVariable boolrng)
				{
					AddRange(boolrng);
				}
				if (ranking.Count is IntRangeVariable intrng)
				{
					AddRange(intrng);
				}
			}

			/// <summary>
			/// Every filter overload forwards to AddFunctionRanges. Its two overloads split
			/// single-value items, read through Value, from array items, read through Values.
			/// </summary>
			protected override void OnFilterItem(StringFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(IntFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(IntNullFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleNullFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolNullFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeNullFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(StringArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(IntArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(IntNullArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleNullArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolNullArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeNullArrayFilterItem item)
			{
				AddFunctionRanges(item);
			}

			private void AddRange(IRangeContainer rng)
			{
				// Skipping a null Range means this walk never places null in Ranges.
				if (rng.Range != null)
				{
					Ranges.Add(rng.Range);
				}
			}

			private void AddFunctionRanges<T>(FilterItem<T> item)
			{
				// The test needs a RangeVariable with the same T as the filter. A fixed value
				// fails it and adds nothing.
				if (item.Value is RangeVariable<T> rangeVariable)
				{
					AddRange(rangeVariable);
				}
			}

			private void AddFunctionRanges<T>(ArrayFilterItem<T> item)
			{
				if (item.Values is RangeVariableArray<T> rangeVariableArr)
				{
					AddRange(rangeVariableArr);
				}
			}
		}

		/// <summary>
		/// Mirrors RangeObjectIterator callback for callback, but hands each container to the
		/// updater instead of listing it. If one class changes what it visits, the other must
		/// change too, or the ranges listed and the ranges updated will differ.
		/// </summary>
		private class RangeObjectUpdateIterator : TabularReportObjectIterator
		{
			private IRangeUpdater _updater;

			public RangeObjectUpdateIterator(TabularReport query, IRangeUpdater updater) : base(query)
			{
				_updater = updater; 
			}

			protected override void OnReport(TabularReport rep)
			{
				if (rep.View is StringRangeVariable variable)
					CheckAndUpdateRange(variable);
			}

			protected override void OnColumn(Column column)
			{
				if (column is CalculatedMeasure measure)
				{
					if (measure.Dax is StringRangeVariable variable)
						CheckAndUpdateRange(variable);
				}
			}

			/// <summary>
			/// Unlike the other callbacks, rankings call the updater directly rather than through
			/// the private wrappers; the effect is the same.
			/// </summary>
			protected override void OnRanking(TableRanking ranking)
			{
				if (ranking.IsTop is BoolRangeVariable boolrng)
					_updater.CheckAndUpdateRange(boolrng);
				if (ranking.Count is IntRangeVariable intrng)
					_updater.CheckAndUpdateRange(intrng);
			}

			protected override void OnFilterItem(StringFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(IntFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(IntNullFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleNullFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolNullFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeNullFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(StringArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(IntArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(IntNullArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DoubleNullArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(BoolNullArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			protected override void OnFilterItem(DateTimeNullArrayFilterItem item)
			{
				CheckFunctionRanges(item);
			}

			private void CheckFunctionRanges<T>(FilterItem<T> item)
			{
				if (item.Value is RangeVariable<T> rangeVariable)
					CheckAndUpdateRange(rangeVariable);
			}

			private void CheckFunctionRanges<T>(ArrayFilterItem<T> item)
			{
				if (item.Values is RangeVariableArray<T> rangeVariableArr)
					CheckAndUpdateRange(rangeVariableArr);
			}

			private void CheckAndUpdateRange<T>(RangeVariable<T> variable)
			{
				_updater.CheckAndUpdateRange(variable);
			}

			private void CheckAndUpdateRange<T>(RangeVariableArray<T> variable)
			{
				_updater.CheckAndUpdateRange(variable);
			}
		}

		/// <summary>
		/// Only the three public overloads call this, after they have already sent Report queries
		/// elsewhere, so a Report never arrives here.
		/// </summary>
		private static void UpdateDrivingRanges(Data.ITableQuery query, IRangeUpdater updater)
		{
			if (query is TabularReport rep)
			{
				//We only iterate a Tabular Report for ranges
				new RangeObjectUpdateIterator(rep, updater).FindObjects();
			}
			else
			{
				// The updater's method is passed as the action, so it receives each container that
				// IterateRanges visits.
				IterateRanges(query, updater.CheckAndUpdateRange);
			}
		}

		/// <summary>
		/// Generic method to iterate any range object for a sql, odata, rest, stored, joined or range table query type.
		/// </summary>
		private static void IterateRanges(Data.ITableQuery query, System.Action<IRangeContainer> action)
		{
			// Branches are tried in order. TabularReport, Report and any other unlisted type match
			// none of them and visit nothing.
			if (query is Data.Relational.SqlQuery sql)
			{
				IterateRanges(sql, action);
			}
			else if (query is Data.Relational.ODataQuery odata)
			{
				IterateRanges(odata, action);
			}
			else if (query is Data.Relational.RestQuery rest)
			{
				IterateRanges(rest, action);
			}
			else if (query is Data.QueryStoredInDataSource qds)
			{
				IterateRanges(qds, action);
			}
			else if (query is Data.Relational.JoinedQuery joined)
			{
				// Recursing through each part's Query also walks joins nested inside joins, at any
				// depth, and visits the parts in their list order.
				foreach(var q in joined.Queries)
				{
					IterateRanges(q.Query, action);
				}
			}
			else if (query is RangeTable tbl)
			{
				// Here the table itself is the container. It is passed on only when its range
				// exists and reports IsValid, while the variables elsewhere are passed without
				// that check.
				Range rng = tbl.Range;
				if (rng != null && rng.IsValid)
				{
					action(tbl);
				}
			}
		}

		private static void IterateRanges(Data.Relational.ODataQuery query, System.Action<IRangeContainer> action)
		{
			// Visit order is filter values, then parameter values, then Top, then Skip. Each one
			// counts only when it is bound to a range.
			foreach (var filter in query.FilterColumns)
			{
				if (filter.Value is IRangeVariable variable)
					action(variable);
			}

			foreach (var param in query.Parameters)
			{
				if (param.Value is IRangeVariable variable)
					action(variable);
			}

			if (query.Top is IRangeVariable topvariable)
			{
				action(topvariable);
			}

			if (query.Skip is IRangeVariable skipvariable)
			{
				action(skipvariable);
			}
		}

		private static void IterateRanges(Data.Relational.RestQuery query, System.Action<IRangeContainer> action)
		{
			// Parameters is tested as a single value, not item by item as in the other query
			// kinds.
			if (query.Url is IRangeVariable urlvariable)
			{
				action(urlvariable);
			}

			if (query.Parameters is IRangeVariable parametervariable)
			{
				action(parametervariable);
			}
		}

		private static void IterateRanges(Data.Relational.SqlQuery query, System.Action<IRangeContainer> action)
		{
			foreach (var param in query.Parameters)
			{
				if (param.Variable is IRangeVariable variable)
					action(variable);
			}

			// With ?., a SqlQuery that has no RelationalConnection gives null, which fails the
			// type test, so only the connection-string step is skipped.
			if (query.RelationalConnection?.ConnectionString is IRangeVariable connectionvariable)
			{
				action(connectionvariable);
			}

		}

		private static void IterateRanges(Data.QueryStoredInDataSource query, System.Action<IRangeContainer> action)
		{
			foreach (var param in query.Parameters)
			{
				if (param.Variable is IRangeVariable variable)
					action(variable);
			}

			// RelationalConnection is read without a null check, so it must be set before this
			// walk runs.
			if (query.RelationalConnection.ConnectionString is IRangeVariable connectionvariable)
			{
				action(connectionvariable);
			}
		}

		/// <summary>
		/// Builds the collecting iterator, runs the walk and returns the list it filled.
		/// </summary>
		private static List<Range> GetDrivingRanges(TabularReport query)
		{
			var rngWalker = new RangeObjectIterator(query);
			rngWalker.FindObjects();
			return rngWalker.Ranges;
		}
	}
}
