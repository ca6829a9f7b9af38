/*
 * Turns a table query into a TabularReport. A report is returned as it is, a column query becomes
 * a one-column report, and an aggregate query becomes group-by and measure columns plus filters
 * for its where clauses. Where clauses recurse through WriteClause, and AddFilter hangs each
 * filter on a column's TableFilter. That column is the matching select column if there is one,
 * otherwise a new where column. Columns are found by scanning every table's columns or measures
 * through the accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data
{
	internal class QueryConvertor
	{
		private IDataAccessor _accessor;

		internal QueryConvertor(IDataAccessor accessor)
		{
			_accessor = accessor;
		}

		/// <summary>
		/// Only aggregate conversions reset this, mapping each aggregate alias to its field; other
		/// conversions leave the previous mapping, or null, in place.
		/// </summary>
		public Dictionary<string, string> FieldMapping { get; private set; }

		/// <summary>
		/// Copies only the root's connection and view value into a fresh report, so a null View
		/// becomes a StringVariable holding null.
		/// </summary>
		static TabularReport CreateReport(QueryModifier query)
		{
			var root = query.GetRootQuery() as TabularReport;
			if (root == null)
			{
				throw new ArgumentException("Invalid root query");
			}
			var conn = root.Connection;
			var rep = new TabularReport()
			{
				Connection = conn,
				View = new StringVariable(root.View?.Value)
			};
			return rep;
		}

		/// <summary>
		/// Query types other than the three handled here yield null.
		/// </summary>
		public TabularReport Convert(ITableQuery Query)
		{
			if (Query is TabularReport)
			{
				return (TabularReport)Query;
			}
			if (Query is ColumnQuery)
			{
				var cq = (ColumnQuery)Query;

				var rep = CreateReport(cq);
				var col = GetFieldColumn(rep.Connection, cq.Column);
				rep.SelectColumns.Add(col);

				return rep;
			}
			if (Query is AggregateQuery)
			{
				var aq = (AggregateQuery)Query;
				FieldMapping = new Dictionary<string, string>();

				var rep = CreateReport(aq);
				var selectColumns = new Dictionary<string, Column>();

				foreach (var gp in aq.GroupBy)
				{
					var col = GetFieldColumn(rep.Connection, gp);
					// Dictionary.Add throws if the same group-by field appears twice.
					selectColumns.Add(gp, col);
					rep.SelectColumns.Add(col);
				}

				foreach (var agg in aq.Aggregates)
				{
					var col = GetMeasureColumn(rep.Connection, agg.Field);
					rep.SelectColumns.Add(col);
					// Indexer assignment means a repeated alias keeps the last field.
					FieldMapping[agg.Alias] = agg.Field;
				}
				foreach (var w in aq.Where)
				{
					// A where clause on a group-by field filters that select column; any other
					// field gets a column in WhereColumns.
					WriteClause(rep, selectColumns, w.Key, w.Value);
				}
				return rep;
			}
			return null;
		}

		private void WriteClause(TabularReport rep, Dictionary<string, Column> selectColumns, string field, AggregateQuery.WhereClauseBase clause)
		{
			if (clause is AggregateQuery.InClause)
			{
				WriteInClause(rep, selectColumns, field, (AggregateQuery.InClause)clause);
			}
			else if (clause is AggregateQuery.SearchClause)
			{
				WriteSearchClause(rep, selectColumns, field, (AggregateQuery.SearchClause)clause);
			}
			else if (clause is AggregateQuery.LogicalClause)
			{
				WriteLogicalClause(rep, selectColumns, field, (AggregateQuery.LogicalClause)clause);
			}
			else
			{
				throw new NotImplementedException($"Unknown WhereClauseBase, {clause.GetType().Name}");
			}
		}

		void WriteLogicalClause(TabularReport rep, Dictionary<string, Column> selectColumns, string field, AggregateQuery.LogicalClause logicalClause)
		{
			CombinationFilterItem combFilter;
			if (logicalClause.Type == LogicalTypes.And)
			{
				combFilter = new AndFilterItem();
			}
			else
			{
				combFilter = new OrFilterItem();
			}
			// The and/or filter is attached before its children. The children are then added
			// inside it through a separate column that holds it as its filter.
			AddFilter(rep, selectColumns, field, combFilter);

			// This column is never added to the report; it only routes child filters into
			// combFilter through AddFilter's combination branch. For And(In[1,2], Search "x") the
			// result is And{Or{1,2}, String "x"}.
			var innerCol = GetFieldColumn(rep.Connection, field);
			innerCol.Function = new TableFilter() { Filter = combFilter };
			var innerColumns = new Dictionary<string, Column> { { field, innerCol } };

			foreach (var c in logicalClause.Clauses)
			{
				WriteClause(rep, innerColumns, field, c);
			}
		}

		void WriteSearchClause(TabularReport rep, Dictionary<string, Column> selectColumns, string field, AggregateQuery.SearchClause searchClause)
		{
			var filter = new StringFilterItem(new StringVariable(searchClause.Text))
			{
				SearchType = searchClause.SearchStringType
			};

			AddFilter(rep, selectColumns, field, filter);
		}

		void WriteInClause(TabularReport rep, Dictionary<string, Column> selectColumns, string field, AggregateQuery.InClause inClause)
		{
			// An empty value list adds no filter at all.
			if (inClause.Values.Any())
			{
				// The Or is attached before its items are filled, so the values end up in the
				// filter the column already holds.
				var intraVal = new OrFilterItem();
				AddFilter(rep, selectColumns, field, intraVal);
				foreach (var val in inClause.Values)
				{
					switch (ConstTypes.GetDataType(val))
					{
						case DataTypes.Numeric:
							intraVal.Items.Add(new DoubleFilterItem(new DoubleVariable((double)val)));
							break;

						case DataTypes.String:
							intraVal.Items.Add(new StringFilterItem(new StringVariable((string)val)));
							break;

						case DataTypes.DateTime:
							intraVal.Items.Add(new DateTimeFilterItem(new DateTimeVariable((DateTime)val)));
							break;

						case DataTypes.Boolean:
							intraVal.Items.Add(new BoolFilterItem(new BoolVariable((bool)val)));
							break;

						default:
							// Values of any other data type stop the whole conversion.
							throw new NotImplementedException();
					}
				}
			}
		}

		private void AddFilter(TabularReport rep, Dictionary<string, Column> selectColumns, string field, IFilterItem filter)
		{
			if (!selectColumns.TryGetValue(field, out Column col))
			{
				col = GetFieldColumn(rep.Connection, field);
				rep.WhereColumns.Add(col);
			}

			// Add to column.
			if (!(col.Function is TableFilter tps))
			{
				tps = new TableFilter();
				col.Function = tps;
			}

			if (tps.Filter == null)
			{
				tps.Filter = filter;
			}
			else
			{
				// An existing And or Or just gains the new filter as another item.
				if (tps.Filter is CombinationFilterItem)
				{
					((CombinationFilterItem)tps.Filter).Items.Add(filter);
				}
				else
				{
					// A lone existing filter and the new one are wrapped in an Or. For example,
					// two search clauses on one field yield Or{first, second}.
					var comb = new OrFilterItem();
					comb.Items.Add(tps.Filter);
					comb.Items.Add(filter);
					tps.Filter = comb;
				}
			}
		}

		Column GetFieldColumn(Connection conn, string field)
		{
			// Pairs every table with each of its columns and takes the first whose name equals
			// field, so earlier tables win and First throws InvalidOperationException when nothing
			// matches.
			var colData = (from t in _accessor.GetTables(conn, false)
							from c in _accessor.GetTableColumns(conn, t["XL3_TABLE_NAME"], false)
							select new { t, c })
							.Where(a => a.c["XL3_COLUMN_NAME"] == field).Select(a => a.c).First();

			return _accessor.InitTableColumn(conn, colData["XL3_TABLE_NAME"], colData["XL3_COLUMN_NAME"]);
		}

		Column GetMeasureColumn(Connection conn, string field)
		{
			// Same lookup as GetFieldColumn but over each table's measures, so aggregate fields
			// must be measures, not plain columns.
			var colData = (from t in _accessor.GetTables(conn, false)
							from c in _accessor.GetTableMeasures(conn, t["XL3_TABLE_NAME"], false)
							select new { t, c })
							.Where(a => a.c["XL3_COLUMN_NAME"] == field).Select(a => a.c).First();

			return _accessor.InitTableColumn(conn, colData["XL3_TABLE_NAME"], colData["XL3_COLUMN_NAME"]);
		}
	}


}
