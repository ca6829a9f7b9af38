/*
 * Turns a TabularReport into a Query object: member columns become row fields, measure columns
 * become measures, and filters, paging and sorting are taken from the report. GenerateQuery stores
 * the report's connection in _conn first, because every helper looks up column metadata through
 * _accessor with that connection and reads values such as the query name and caption from the
 * returned dictionaries. The order of the steps matters: select-filter paging is applied before
 * push-down paging, which can override it. ValidateQuery runs last and may add a placeholder
 * measure, which also switches the reader type reported to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;

namespace TalmeVio.Data.Britevio
{
	internal class TabularQueryGenerator : QueryGenerator
	{
		public TabularQueryGenerator( BritevioDataAccessor accessor )
			: base( accessor )
		{ }

		public enum ReaderTypes
		{
			Table,
			Members
		}

		public Query GenerateQuery( TabularReport report, out ReaderTypes readerType )
		{
			// Table is the default; ValidateQuery changes it to Members only when the query ends
			// up with no measures.
			readerType = ReaderTypes.Table;

			// Every field, measure and filter helper below reads _conn, so it has to be set before
			// any of them is called.
			_conn = report.Connection;

			var query = this.CreateBlankQuery();

			// A MaxRows of zero or less leaves the blank query's limits alone; a positive value
			// caps both the row limit and the page size, and later paging steps may replace the
			// page size.
			if ( report.MaxRows > 0 )
			{
				query.maxRowsLimit = query.pageSize = report.MaxRows;
			}

			bool showDetails = report.SelectType == TabularReport.SelectTypes.NoAggregation;

			query.showDetails = showDetails;

			var members = report.SelectColumns.OfType<MemberColumn>();
			var measures = report.SelectColumns.OfType<TabularDefinition.MeasureColumn>();

			// Rows and measures keep the order of the select columns, which matters because
			// push-down sorting puts all of its sorts on the first row.
			query.rows = members.Select( CreateSelectField ).ToArray();
			query.measures = measures.Select( CreateMeasure ).ToArray();

			AddColumnFilters( report, query, showDetails );

			AddSelectFilter( report, query );

			this.ApplyPushDownOperations( report, query );

			ValidateQuery( report, query, ref readerType );

			return query;
		}

		/// <summary>
		/// Member filters come from the where columns followed by the select columns, so a column
		/// listed in both contributes a filter twice. Measure filters become plain field filters in
		/// detail mode and aggregate filters otherwise; query.showDetails was set from the same
		/// value before this call.
		/// </summary>
		private void AddColumnFilters( TabularReport report, Query query, bool showDetails )
		{
			IEnumerable<Filter> filters =
				from column in report.WhereColumns.Concat( report.SelectColumns ).OfType<MemberColumn>()
				select GetFilter( column ) into filter
				where filter != null
				select filter;

			if ( query.showDetails )
			{
				var MeasureFilters =
					from column in report.WhereColumns.Concat( report.SelectColumns ).OfType<TabularDefinition.MeasureColumn>()
					from filt in GetFilter( column )
					select filt;

				filters = filters.Concat( MeasureFilters );
			}

			query.filters = filters.ToArray();

			if ( !showDetails )
			{
				var MeasureFilters =
					from column in report.WhereColumns.Concat( report.SelectColumns ).OfType<TabularDefinition.MeasureColumn>()
					from filt in GetAggregateFilter( column )
					select filt;

				query.aggregateFilters = MeasureFilters.ToArray();
			}
		}

		/// <summary>
		/// AppliedTypes is reset to None before anything else, so after the call it lists only the
		/// operations that were really pushed into the query; with no row fields or nothing
		/// requested, it stays None.
		/// </summary>
		private void ApplyPushDownOperations( TabularReport report, Query query )
		{
			if ( report.PushDownOperations == null )
				return;

			report.PushDownOperations.AppliedTypes = PushDownOperations.Types.None;

			if ( query.rows == null || query.rows.Length == 0 )
			{
				return;
			}

			if ( report.PushDownOperations.RequestedTypes == PushDownOperations.Types.None )
			{
				return;
			}

			PushDownSorting( report, query );

			PushDownPaging( report, query );
		}

		/// <summary>
		/// Joins the user's order-by ahead of the sorts each row carried, clears every row's
		/// sorting, and puts the combined list on the first row. It keeps only the leading run of
		/// sorts that are all measure-based or all not, then drops repeated fields. Example: user
		/// order [Region desc] with row sorts [Region asc, Year asc] gives [Region desc, Year asc];
		/// user order [Sales desc] on a measure keeps only [Sales desc].
		/// </summary>
		private void PushDownSorting( TabularReport report, Query query )
		{
			if ( report.PushDownOperations.RequestedTypes.HasFlag( PushDownOperations.Types.Sorting ) )
			{
				if ( report.PushDownOperations.OrderBy?.Count > 0 )
				{
					var userOrderBy =
						report.PushDownOperations.OrderBy
						.Select( orderby =>
						new Sorting
						{
							field = orderby.Field,
							dir = GetSortDirText( orderby.Direction )
						} );

					var columnSorts = new List<Sorting>();

					query.sortWithinGroups = false;

					foreach ( var selectField in query.rows )
					{
						if ( selectField.sorting != null )
						{
							columnSorts.AddRange( selectField.sorting );
						}
						selectField.sorting = null;
					}

					var sortings = userOrderBy.Concat( columnSorts );

					// First cannot fail here because the order-by list was checked to have at
					// least one entry.
					var firstSort = sortings.First();

					// A sort counts as measure-based only when its field matches a measure's
					// field; a sort with an empty field is formula-based and never counts.
					bool firstSortIsMeasure = !firstSort.field.IsNullOrEmpty() && query.measures.Any( m => m.field == firstSort.field );

					// When the first sort has no field, the whole list is kept without the measure
					// check.
					if ( !firstSort.field.IsNullOrEmpty() )
					{
						sortings = sortings.TakeWhile( sort =>
						   ( !sort.field.IsNullOrEmpty() &&
						   query.measures.Any( m => m.field == sort.field ) ) == firstSortIsMeasure );
					}

					sortings = Distinct( sortings );

					query.rows.First().sorting = sortings.ToArray();

					report.PushDownOperations.AppliedTypes |= PushDownOperations.Types.Sorting;
				}
			}
		}

		private void PushDownPaging( TabularReport report, Query query )
		{
			if ( report.PushDownOperations.RequestedTypes.HasFlag( PushDownOperations.Types.Paging ) )
			{
				// Paging is pushed down only for a positive page size, and it then overrides the
				// start row and page size taken from the select filter.
				if ( report.PushDownOperations.Paging?.PageSize?.Value > 0 )
				{
					query.startRow = report.PushDownOperations.Paging.Position;
					query.pageSize = report.PushDownOperations.Paging.PageSize.Value;

					report.PushDownOperations.AppliedTypes |= PushDownOperations.Types.Paging;
				}
			}
		}

		/// <summary>
		/// Only a TablePage select filter has an effect, and a null Skip or Count leaves that
		/// setting unchanged.
		/// </summary>
		private void AddSelectFilter( TabularReport report, Query query )
		{
			var tablePage = report.SelectFilter as TablePage;
			if ( tablePage is not null )
			{
				if ( tablePage.Skip != null )
				{
					query.startRow = tablePage.Skip.Value;
				}

				if ( tablePage.Count != null )
				{
					query.pageSize = tablePage.Count.Value;
				}
			}
		}

		/// <summary>
		/// Builds a row field for one of three column kinds. Calculated members use their formula,
		/// hierarchies use the column named in the hierarchy together with a level, and plain
		/// columns use the query name and caption found by the metadata lookup. Plain columns
		/// return early with their own sorting. Hierarchies get no sorting, so only calculated
		/// members reach the sort block at the end.
		/// </summary>
		private SelectField CreateSelectField( MemberColumn col )
		{
			SelectField field;
			bool useAlt = true;

			if ( col is CalculatedMember calcCol )
			{
				field = new SelectField
				{
					datePart = true,
					formula = calcCol.Dax,
					label = calcCol.Caption,
				};
			}
			else if ( col is HierarchyColumn hierCol )
			{
				( var hierName, var level ) = GetHierarchyColumnInfo( hierCol );

				var dict = _accessor.GetTableColumn( _conn, col.TableName, hierName );

				field = new SelectField
				{
					field = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
					label = dict[ "XL3_COLUMN_CAPTION" ],
					hierarchy = new SelectFieldHierarchy
					{
						level = level
					}
				};

				useAlt = false; // Can't specify sorting for a hierarchy
			}
			else
			{
				var dict = _accessor.GetTableColumn( _conn, col.TableName, col.ColumnName );

				field = new SelectField
				{
					field = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
					label = dict[ "XL3_COLUMN_CAPTION" ],
				};

				// For the Selected order, the sort is a case formula that maps each value in the
				// column's IN_LIST filter to its position and anything else to -1. Example: values
				// b, a on field F give case(F = b, 0, F = a, 1, -1) with escaped values, so an
				// ascending sort puts unlisted values first and then b before a. If there is no
				// such filter or it has no values, the field gets no sorting.
				if ( col.SortOrder == MemberSortOrders.Selected )
				{
					var filter = GetFilter( col );

					if ( filter?.value.op == "IN_LIST" )
					{
						var vals = filter.value.values;

						if ( vals != null && vals.Length != 0 )
						{
							var type = Properties.Column.GetDataType( dict );

							Relational.SqlGenerator sql = _accessor.RelationalAccessor.GetSqlGenerator( _accessor.GetRelationalConnection( _conn ) );

							var builder = new StringBuilder( $"case(" );

							for ( int i = 0; i < vals.Length; i++ )
							{
								var val = vals[ i ];

								var sqlVal = sql.EscapeValue( val );
								builder.Append( $"{field.field} = { sqlVal }, { i.ToString( CultureInfo.InvariantCulture )}, " );

							}

							builder.Append( "-1)" );

							var sort = new Sorting()
							{
								dir = GetSortDirText( SortingDirection.Ascending ),
								formula = builder.ToString()
							};

							field.sorting = new[] { sort };
						}
					}
				}
				else
				{
					// Any order other than Ascending, including None, gives a descending sort
					// here.
					string dir = GetSortDirText( col.SortOrder == MemberSortOrders.Ascending ? SortingDirection.Ascending : SortingDirection.Descending );

					var sort = new Sorting
					{
						dir = dir,
						field = field.field
					};

					field.sorting = new[] { sort };
				}

				return field;
			}

			// Here, unlike for plain columns, only Descending gives a descending sort and every
			// other order sorts ascending. If there is a SortColumn, the sort uses the field or
			// formula of a select field built from it; if not, the column sorts by its own
			// formula.
			if ( useAlt )
			{
				var altField = field;
				var alt = col.SortOrder == MemberSortOrders.Descending ? SortingDirection.Descending : SortingDirection.Ascending;

				if ( col.SortColumn is not null )
				{
					altField = this.CreateSelectField( col.SortColumn );
				}

				field.sorting = new[]
				{
					new Sorting
					{
						field = altField.field,
						formula = altField.formula,
						dir = GetSortDirText( alt )
					}
				};
			}

			return field;
		}

		/// <summary>
		/// Splits the hierarchy name at its last colon into a name and a numeric level, so "Geo:2"
		/// gives ("Geo", 2) and "A:B:3" gives ("A:B", 3). A name with no colon makes Substring
		/// throw, and a suffix that isn't a number makes int.Parse throw.
		/// </summary>
		private (string hierName, int level) GetHierarchyColumnInfo( HierarchyColumn hierCol )
		{
			// We only deal with Britevio hierarchies
			var pos = hierCol.HierarchyName.LastIndexOf( ':' );
			var hierName = hierCol.HierarchyName.Substring( 0, pos );
			var level = int.Parse( hierCol.HierarchyName.Substring( pos + 1 ), CultureInfo.InvariantCulture );

			return (hierName, level);
		}

		/// <summary>
		/// A plain Measure uses the default aggregation for its column's data type. A calculated
		/// measure's text is split by ParseSqlColonMeasure into an aggregation and a formula. Any
		/// other measure column uses the ColumnAggregation aggregate, or None if it has none.
		/// </summary>
		private Measure CreateMeasure( TabularDefinition.MeasureColumn col )
		{
			if ( col is TabularDefinition.Measure measure )
			{
				var dict = _accessor.GetTableColumn( _conn, col.TableName, col.ColumnName );
				var aggregate = GetDefaultAggregationType( dict[ "XL3_COLUMN_DATATYPE" ] );

				return new Measure
				{
					aggregation = GetAggregation( aggregate ),
					field = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
					label = measure.Caption,
				};
			}
			else if ( col is CalculatedMeasure calcMeasure )
			{
				( var func, var expression ) = ParseSqlColonMeasure( calcMeasure.Dax.Value );

				return new Measure
				{
					aggregation = func,
					formula = expression,
					label = calcMeasure.Caption,
				};
			}
			else
			{
				var dict = _accessor.GetTableColumn( _conn, col.TableName, col.ColumnName );

				var agg = TabularAggregateTypes.None;

				if ( col is ColumnAggregation aggCol )
				{
					agg = aggCol.Aggregate;
				}

				return new Measure
				{
					aggregation = GetAggregation( agg ),
					field = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
					label = dict[ "XL3_COLUMN_CAPTION" ],
				};
			}
		}

		/// <summary>
		/// Returns null unless the column's function is a TableFilter that produces values. The
		/// first string search or comparison item found decides the filter's operator and returns
		/// at once. Other items add their converted values to one IN_LIST filter; for example, two
		/// items with values 1 and 2 give IN_LIST ["1", "2"]. Calculated members are keyed by their
		/// formula, and their values are converted as strings.
		/// </summary>
		private Filter GetFilter( MemberColumn column )
		{
			string britevioType;
			Filter filter;

			if ( column is CalculatedMember calcCol )
			{
				britevioType = "string";
				filter = new Filter
				{
					type = "formulaKey",
					formulaKey = calcCol.Dax

				};
			}
			else if ( column is HierarchyColumn hierCol )
			{
				( var hierName, var level ) = GetHierarchyColumnInfo( hierCol );

				var dict = _accessor.GetTableColumn( _conn, column.TableName, hierName );
				britevioType = dict[ "INC_DATATYPE" ];


				filter = new Filter
				{
					type = "fieldKey",
					fieldKey = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
				};
			}

			else
			{
				var dict = _accessor.GetTableColumn( _conn, column.TableName, column.ColumnName );
				britevioType = dict[ "INC_DATATYPE" ];

				filter = new Filter
				{
					type = "fieldKey",
					fieldKey = dict[ "XL3_TABLE_AND_COLUMN_QUERY_NAME" ],
				};
			}

			if ( column.Function is TableFilter filterCol )
			{
				var filterValues = GetFilterValues( filterCol.Filter );
				var values = new List<string>();

				foreach ( var filterPair in filterValues )
				{
					// A string item whose search type is Unknown, or a comparison whose operator
					// is None, goes on to add its values to the IN_LIST pool instead.
					if ( filterPair.item is IStringFilterItem strFilt &&
						 strFilt.SearchType != SearchStringTypes.Unknown )
					{
						IEnumerable<string> vals;

						if ( strFilt is StringFilterItem single )
						{
							vals = new[] { single.Value.Value };
						}
						else if ( strFilt is StringArrayFilterItem array )
						{
							vals = array.Values.Value;
						}
						else
						{
							// Only single-value and array string items can be searched; any other
							// implementation throws.
							throw new NotImplementedException( $"Cannot search for {strFilt.GetType().FullName}" );
						}

						filter.value = new FilterValue
						{
							op = GetFilterOp( strFilt.SearchType ),
							values = vals.ToArray()
						};

						return filter;
					}
					else if ( filterPair.item is IComparisonFilterItem comp &&
							 comp.Operator != ComparisonOperators.None )
					{
						filter.value = new FilterValue
						{
							op = GetFilterOp( comp.Operator ),
							values = filterPair.values.Select( v => ConvertObjectToString( britevioType, v ) ).ToArray()
						};

						return filter;
					}

					values.AddRange( filterPair.values.Select( v => ConvertObjectToString( britevioType, v ) ).ToArray() );
				}

				if ( values.Count > 0 )
				{
					filter.value = new FilterValue
					{
						op = "IN_LIST",
						values = values.ToArray()
					};

					CleanupFilter( filter );

					return filter;
				}
			}

			return null;
		}

		private IEnumerable<(IFilterItem item, IEnumerable<object> values)> GetFilterValues( IFilterItem item )
			=> Common.TabularQueryBuilder.GetFilterValues( item );

		/// <summary>
		/// Yields one field filter per numeric filter item, writing the value in invariant culture
		/// so that 1.5 always becomes "1.5".
		/// </summary>
		private IEnumerable<Filter> GetFilter( TabularDefinition.MeasureColumn column )
		{
			if ( column.Function is TableFilter filterCol )
			{
				foreach ( var eq in this.GetFilters( filterCol ) )
				{
					yield return
						new Filter
						{
							type = "fieldKey",
							fieldKey = _accessor.GetTableColumnProp( _conn, column.TableName, column.ColumnName, "XL3_TABLE_AND_COLUMN_QUERY_NAME" ),
							value =
							   new FilterValue
							   {
								   op = GetFilterOp( eq.Operator ),
								   values = new[] { eq.Value.Value.ToString( CultureInfo.InvariantCulture ) }
							   }
						};
				}
			}
		}

		/// <summary>
		/// Yields one aggregate filter per numeric item, keeping the value numeric. For a Measure,
		/// the aggregation is the column's default aggregate name parsed as an enum value, or None
		/// if that is empty; for a ColumnAggregation, it is the column's own aggregate.
		/// </summary>
		private IEnumerable<AggregateFilter> GetAggregateFilter( TabularDefinition.MeasureColumn column )
		{
			if ( column.Function is TableFilter filterCol )
			{
				foreach ( var eq in this.GetFilters( filterCol ) )
				{
					var aggregate = TabularAggregateTypes.None;

					if ( column is TabularDefinition.Measure measure )
					{
						var defaultAgg = _accessor.GetTableColumnProp( _conn, measure.TableName, measure.ColumnName, "XL3_COLUMN_DEF_AGG_FUNC" );

						aggregate = defaultAgg.IsNullOrEmpty() ? TabularAggregateTypes.None : Enum.ParseEnum<TabularAggregateTypes>( defaultAgg );
					}
					else if ( column is ColumnAggregation aggCol )
					{
						aggregate = aggCol.Aggregate;
					}

					yield return
						new AggregateFilter
						{
							aggregation = GetAggregation( aggregate ),
							field = _accessor.GetTableColumnProp( _conn, column.TableName, column.ColumnName, "XL3_TABLE_AND_COLUMN_QUERY_NAME" ),
							op = GetFilterOp( eq.Operator ),
							values = new[] { eq.Value.Value }
						};
				}
			}
		}

		/// <summary>
		/// Supports a single numeric item, or the numeric items directly inside an And, skipping
		/// the others. An Or throws, and any other filter type yields nothing.
		/// </summary>
		private IEnumerable<DoubleFilterItem> GetFilters( TableFilter filter )
		{
			if ( filter.Filter is DoubleFilterItem doubleFilter )
			{
				yield return doubleFilter;
			}
			else if ( filter.Filter is AndFilterItem and )
			{
				foreach ( IFilterItem item in and.Items )
				{
					if ( item is DoubleFilterItem filt )
					{
						yield return filt;
					}
				}
			}
			else if ( filter.Filter is OrFilterItem )
			{
				throw new InvalidOperationException( "Not Between/Or not supported." );
			}
		}

		/// <summary>
		/// The shared validation runs before the members check, so it sees the query before any
		/// placeholder measure is added.
		/// </summary>
		private static void ValidateQuery( TabularReport report, Query query, ref ReaderTypes readerType )
		{
			QueryGenerator.ValidateQuery( query );

			if ( IsMembersQuery( query ) )
			{
				AddDummyMeasure( query );
				readerType = ReaderTypes.Members;
				return;
			}
		}

		private static bool IsMembersQuery( Query query )
		{
			return query.measures.Length == 0;
		}

		/// <summary>
		/// Gives a query that has only row fields a single CountA measure over the last row's field
		/// or formula, with a fixed label.
		/// </summary>
		private static void AddDummyMeasure( Query query )
		{
			var row = query.rows.Last();

			query.measures = new[]
			{
				new Measure {
					aggregation = GetAggregation( TabularAggregateTypes.CountA ),
					field = row.field,
					formula = row.formula,
					label = "__xl3dummy__"
				}
			};
		}

		/// <summary>
		/// Keeps the first sort for each field, or for each formula when the field is null, and
		/// keeps the original order. Sorts that have neither are always kept. Example: [F desc, F
		/// asc, X formula] gives [F desc, X formula].
		/// </summary>
		internal static IEnumerable<Sorting> Distinct( IEnumerable<Sorting> sortings )
		{
			HashSet<string> seen = new HashSet<string>();
			foreach ( Sorting item in sortings )
			{
				string key = item.field ?? item.formula;
				if ( key == null || !seen.Contains( key ) )
				{
					if ( key != null )
					{
						seen.Add( key );
					}
					yield return item;
				}
			}
		}
	}
}
