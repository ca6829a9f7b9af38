using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Dax.SyntaxProviders;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	/// <summary>
	/// Represents a Dax query to be run against an Analysis Services cube and the results fetched.
	/// </summary>
	internal partial class Query
	{
		DataAccessorBase _de = null;
		TabularReport _rep = null;
		ColumnAllocator _alloc;

		/// <summary>
		/// The DataAccessor being used to read table and cube metadata.
		/// </summary>
		internal DataAccessorBase DataEngine { get { return _de; } }

		/// <summary>
		/// The report being displayed.
		/// </summary>
		internal TabularReport Report { get { return _rep; } }

		/// <summary>
		/// The connection these results are for.
		/// </summary>
		internal Connection Connection
		{
			get { return _rep.Connection; }
		}

		/// <summary>
		/// Works out the type of Dax Syntax being used.
		/// Not all servers use the same syntax.
		/// </summary>
		internal ISyntaxProvider SyntaxProvider { get; private set; }

		/// <summary>
		/// Determines whether the connection supports the IN syntax
		/// </summary>
		internal bool SupportsIn { get; private set; }

		/// <summary>
		/// Determines whether the connection supports variables
		/// </summary>
		internal bool SupportsVar { get; private set; }

		/// <summary>
		/// Determines whether the connection supports the TreatAs syntax
		/// </summary>
		internal bool SupportsTreatAs { get; private set; }

		/// <summary>
		/// The tables of all the SELECT columns in the report.
		/// </summary>
		IEnumerable<string> SelectTables
		{
			get
			{
				return _rep.SelectColumns.OfType<MemberColumn>().Select(c => c.TableName).Distinct();
			}
		}
		/// <summary>
		/// The dimension tables of all the SELECT columns in the report.
		/// </summary>
		IEnumerable<string> SelectDimensionTables
		{
			get
			{
				return this.SelectTables.Where(t => !this._de.IsFactTable(this.Connection, t));
			}
		}
		/// <summary>
		/// The fact tables of all the SELECT columns in the report.
		/// </summary>
		IEnumerable<string> SelectFactTables
		{
			get
			{
				return this.SelectTables.Where(t => this._de.IsFactTable(this.Connection, t));
			}
		}

		/// <summary>
		/// Constructs a Query ready to request data.
		/// </summary>
		/// <param name="de">The DataAccessor to use to read table and cube metadata.</param>
		/// <param name="rep">The Report to get the details of.</param>
		public Query(DataAccessorBase de, TabularReport rep)
		{
			_de = de;
			_rep = rep;
			_alloc = GetAllocator();
			// Original compatibility asks the server which keywords it supports. Any other level
			// is compared against the version where the keyword first appeared.
			this.SupportsIn = _rep.DaxCompatibility == TabularReport.DaxCompatibilities.AutoDetect ? _de.GetKeywordSupported(_rep.Connection, "IN") : _rep.DaxCompatibility >= TabularReport.DaxCompatibilities.GTE2016;
			this.SupportsVar = _rep.DaxCompatibility == TabularReport.DaxCompatibilities.AutoDetect ? _de.GetKeywordSupported(_rep.Connection, "VAR") : _rep.DaxCompatibility >= TabularReport.DaxCompatibilities.LTE2014;
			this.SupportsTreatAs = _rep.DaxCompatibility == TabularReport.DaxCompatibilities.AutoDetect ? _de.GetFunctionSupported(_rep.Connection, "TREATAS") : _rep.DaxCompatibility >= TabularReport.DaxCompatibilities.GTE2016;

			this.SyntaxProvider = SyntaxProviders.SyntaxProviderFactory.Create(_rep.Connection);
		}

		ColumnAllocator GetAllocator()
		{
			bool SupportsEvalSummarizeColumns = _rep.DaxCompatibility == TabularReport.DaxCompatibilities.AutoDetect ? _de.GetFunctionSupported(_rep.Connection, "SUMMARIZECOLUMNS") : _rep.DaxCompatibility >= TabularReport.DaxCompatibilities.LTE2014;
			bool SupportsEvalSelectColumns = _rep.DaxCompatibility == TabularReport.DaxCompatibilities.AutoDetect ? _de.GetFunctionSupported(_rep.Connection, "SELECTCOLUMNS") : _rep.DaxCompatibility >= TabularReport.DaxCompatibilities.LTE2014;

			switch (_rep.SelectType)
			{
				case TabularReport.SelectTypes.Summarize:
					return new SummarizeByTable(this);
				case TabularReport.SelectTypes.Crossjoin:
					// SUMMARIZECOLUMNS is used across the model when the server supports it.
					// Otherwise the per-table summarize is used.
					return SupportsEvalSummarizeColumns ? (ColumnAllocator)new SummarizeAcrossModel(this) : new SummarizeAcrossTables(this);
				case TabularReport.SelectTypes.NoAggregation:
					if (_rep.SelectColumns.OfType<MemberColumn>().Any())
					{
						return SupportsEvalSelectColumns ? (ColumnAllocator)new RelateAcrossTablesWithSelect(this) : new RelateAcrossTables(this);
					}
					// Related tables with no member columns fall back to single-table summarizing.
					goto case TabularReport.SelectTypes.Summarize;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Builds the DAX statement from theQuery definition.
		/// </summary>
		/// <param name="expr">The root expression of the query.</param>
		/// <returns>A DAX query/statement.</returns>
		private string GetQueryDax(DaxExpression expr)
		{
			StringBuilder sb = new StringBuilder(512);

			sb.AppendLine("Evaluate ");
			// This records where the body starts, just after the Evaluate keyword. The variable
			// branch uses it to split the keyword from the body and put the Var lines in between.
			int queryLength = sb.Length;
			if (!string.IsNullOrEmpty(_rep.Comment))
			{
				sb.Append(QueryGenerator.GetSafeCommentString(_rep.Comment));
			}
			expr.WriteDax(sb);
			StringBuilder sb2;
			// Without registered measures or variables the Evaluate text is returned as it stands.
			// Otherwise it is rebuilt so that Define comes first and the variables sit between
			// Evaluate and Return.
			if (this._registeredMeasures.Count == 0 && this._registeredVariables.Count == 0)
			{
				sb2 = sb;
			}
			else
			{
				// Create a new string builder that has the evaluate expression in it plus length beyond the end
				sb2 = new StringBuilder(sb.Length + (this._registeredMeasures.Count + this._registeredVariables.Count) * 255);
				if (this._registeredMeasures.Count > 0)
				{
					sb2.AppendLine("Define ");
					foreach (Tuple<string, string, string> item in this._registeredMeasures)
					{
						sb2.AppendLine("Measure " + _de.GetTableProp(this.Connection, item.Item1, "XL3_TABLE_QUERY_NAME") + "[" + item.Item2 + "] = " + item.Item3);
					}
				}
				if (this._registeredVariables.Count > 0)
				{
					sb2.Append(sb.ToString(0, queryLength));
					foreach (Tuple<string, DaxExpression> item in this._registeredVariables)
					{
						sb2.Append("Var " + item.Item1 + " = ");
						sb2.Append(item.Item2.VariableDefinition);
						sb2.AppendLine();
					}

					sb2.AppendLine();
					sb2.AppendLine("Return");
					// The body, including any comment, is appended after Return. This is why the
					// comment was written after queryLength was taken.
					sb2.Append(sb.ToString(queryLength, sb.Length - queryLength));
				}
				else
				{
					// Measures only: the whole Evaluate text follows the Define block unchanged.
					sb2.Append(sb);
				}
			}

			return sb2.ToString();
		}

		/// <summary>
		/// Gets the DAX generated from the Query.
		/// </summary>
		/// <returns>A DAX command that can be submitted to a cube.</returns>
		internal string GetDax(ref RowsetReaderHandler originalhandler)
		{
			DaxExpression? expr = GetExpression(ref originalhandler);
			return this.GetQueryDax(expr);
		}

		private DaxExpression GetExpression(ref RowsetReaderHandler originalhandler)
		{
			if (this.Report.DaxOptimisationType == TabularReport.DaxOptimisationTypes.CalculateAndSummarizeSingleTable)
			{
				var opt = new OptimisedQueries.CalculateAndSummarizeSingleTable(this);
				if (opt.Supported)
					return opt.GetExpression();
			}
			return this.GetGenericDax(ref originalhandler);
		}


		internal DaxExpression GetGenericDax(ref RowsetReaderHandler originalhandler)
		{
			List<QueryColumnCollection> select = new List<QueryColumnCollection>();
			List<QueryColumn> measures = new List<QueryColumn>();
			List<MemberColumn> where = new List<MemberColumn>();
			List<HierarchyColumn> drill = new List<HierarchyColumn>();
			List<QueryColumn> orderby = new List<QueryColumn>();

			AddSelectColumns(select, measures, orderby);
			AddWhereColumns(measures, where, drill);
			AddOrderByColumns(select, measures, orderby);
			List<TableFunction> relatedTableFilters = _rep.WhereFilters.Where(tf => this.TableFunctionRequiresWriting(tf, true)).ToList();

			List<QueryColumn> queryColumns = new List<QueryColumn>();
			TableExpression? expr = _alloc.CreateTable(select, measures, where, drill, orderby, relatedTableFilters, queryColumns);

			// Work out what to pass on to reader handler
			CreateReaderHandler(ref originalhandler, queryColumns);

			return expr;
		}

		private void CreateReaderHandler(ref RowsetReaderHandler originalhandler, List<QueryColumn> queryColumns)
		{
			// The handlers wrap each other in this order, so the format-string reader is outermost
			// and the column adjuster is innermost. The format mapping is built from the same
			// column mapping so that both agree on positions.
			int[] columnMapping = GetColumnMapping(queryColumns);
			if (columnMapping != null)
			{
				originalhandler = new ColumnAdjustingRowsetReaderHandler(originalhandler, columnMapping);
			}

			string[] columnNameMapping = GetColumnNameMapping(queryColumns);
			if (columnNameMapping != null)
			{
				originalhandler = new ColumnRenamingRowsetReaderHandler(originalhandler, columnNameMapping);
			}

			int[] formatStringMapping = GetFormatStringMapping(queryColumns, columnMapping);
			if (formatStringMapping != null)
			{
				originalhandler = new FormatStringReadingRowsetReaderHandler(originalhandler, formatStringMapping, this.DataEngine.CurrentCulture);
			}
		}

		#region Column Adding
		private void AddSelectColumns(List<QueryColumnCollection> select, List<QueryColumn> measures, List<QueryColumn> orderby)
		{
			for (int i = 0; i < _rep.SelectColumns.Count; i++)
			{
				Column overrideCol = _rep.SelectColumns[i];
				QueryColumn qc = new QueryColumn(overrideCol, i, null);
				if (overrideCol is MemberColumn)
				{
					MemberColumn mc = (MemberColumn)overrideCol;
					bool useTotalAllocator = !_alloc.ColumnRequiresOwnTableExpression(mc);
					bool addedColumn = false;
					// Regular member
					if (useTotalAllocator)
					{
						// Only columns that can share a table expression are grouped with an
						// existing collection. The others each get a collection of their own.
						if (_alloc.TryGetQueryColumns(select, mc, out QueryColumnCollection tQueryCols))
						{
							tQueryCols.Add(qc);
							addedColumn = true;
						}
					}
					if (!addedColumn)
					{
						// No suitable column found so create a new group for it
						QueryColumnCollection tQueryCols = new QueryColumnCollection(mc.TableName, useTotalAllocator);
						tQueryCols.Add(qc);
						select.Add(tQueryCols);
						addedColumn = true;
					}

					_alloc.ColumnAdded(select, useTotalAllocator);

					// Add column to sort by
					if (_rep.UseSelectColumnsAsOrderBy)
						orderby.Add(qc);

				}
				else if (overrideCol is MeasureColumn)
				{
					measures.Add(qc);
					// Check for dynamic format strings
					if (Report.UseDynamicMeasureFormats && DataEngine.GetTableColumn(Connection, overrideCol.TableName, overrideCol.ColumnName).TryGetValue("XL3_FORMAT_STRING_MEASURE", out string? formatStringMeasure))
					{
						var c = new QueryColumn(DataEngine.InitTableColumn(Connection, overrideCol.TableName, formatStringMeasure), -1, null)
						{
							Ignore = true,
							Usage = "XL3_FORMAT_STRING_MEASURE"
						};
						measures.Add(c);
					}
				}
				else
					throw new NotImplementedException();
			}
		}

		private void AddWhereColumns(List<QueryColumn> measures, List<MemberColumn> where, List<HierarchyColumn> drill)
		{
			// Add in the where clauses
			// Work out how many expressions we need to create
			for (int i = 0; i < _rep.WhereColumns.Count; i++)
			{
				Column column = _rep.WhereColumns[i];
				if (column is MemberColumn)
				{
					where.Add((MemberColumn)column);
				}
				else if (column is MeasureColumn)
				{
					QueryColumn meas = new QueryColumn(column, -1, null);
					measures.Add(meas);
				}
			}
			// Determine where drill filters are
			for (int i = 0; i < _rep.SelectColumns.Count; i++)
			{
				Column column = _rep.SelectColumns[i];
				if (column is HierarchyColumn)
				{
					drill.Add((HierarchyColumn)column);
				}
			}
		}
		#endregion

		#region Measure Adding

		/// <summary>
		/// Adds a Measures list to the table expression.
		/// </summary>
		/// <param name="topExpr">The expression with the select columns in it.</param>
		/// <param name="measures">A list of measures</param>
		/// <param name="queryColumns">A list of the query columns for this report.</param>
		internal void AddMeasures(ref TableExpression topExpr, List<QueryColumn> measures, List<QueryColumn> queryColumns)
		{

			//Construct an add column expression to add the required measures to the columns
			IEnumerable<QueryColumn> remainingMeasures = measures;
			List<AliasedColumnExpression> filteredMeasures = null;
			IEnumerable<QueryColumn> filteredQueryMeasures = null;
			bool hasMeasureTableFilter = measures.Any(m => MeasureColumnFunctionRequiresWriting(m.ReportColumn));
			// All() returns true for an empty list, so with no measures this flag is true and the
			// split branch is not taken.
			bool hasNonMeasureTableFilter = measures.All(m => MeasureColumnFunctionRequiresWriting(m.ReportColumn));

			// Convert blanks to blank strings
			// SSAS likes to give back strings for blanks even when the column type is a number
			BooleanStringExpression? blankFilterClause = null;

			BooleanAndExpression? andFilterClause = null;

			List<AliasedColumnExpression> measureColumns;
			// With no select columns, a single Row holds the measures, and neither the filter nor
			// the blank handling applies.
			if (topExpr == null)
			{
				Row topRow = new Row(this);
				measureColumns = topRow.AliasedColumns;
				topExpr = topRow;
			}
			else
			{
				// KeepFilters wraps the select table before any measure columns are added, so the
				// measures are evaluated inside it.
				if (_alloc.KeepFiltersOnSelectColumns)
				{
					var keep = new KeepFilters(this);
					keep.InnerTable = topExpr;
					topExpr = keep;
				}
				IAliasedColumns addColumns;
				Filter? filter = null;

				BooleanExpression? measureBoolExpr = null;

				if (hasMeasureTableFilter)
				{
					andFilterClause = new BooleanAndExpression(this);
					// The blank clause is only needed when NonBlank is set and the allocator could
					// not deal with blanks itself. TryAutoHandleBlanks is called first, before the
					// NonBlank check.
					if (!this._alloc.TryAutoHandleBlanks(this._rep.NonBlank) && this._rep.NonBlank)
					{
						blankFilterClause = new BooleanStringExpression(this);
						andFilterClause.Expressions.Add(blankFilterClause);
					}
					measureBoolExpr = andFilterClause;
				}
				else
				{
					if (!this._alloc.TryAutoHandleBlanks(this._rep.NonBlank) && this._rep.NonBlank)
					{
						blankFilterClause = new BooleanStringExpression(this);
						measureBoolExpr = blankFilterClause;
					}
				}

				// The filtered measures are added to the inner column list, beneath the Filter, so
				// the filter can refer to them. The unfiltered ones are then added in a new
				// AddColumns above the Filter.
				if (hasMeasureTableFilter && !hasNonMeasureTableFilter)
				{
					// Only one type of measure, putting both sets in will cause issues
					// where the Filter expression hasn't been created
					// and we have more than one Measure expression in the column list
					remainingMeasures = measures.Where(m => !MeasureColumnFunctionRequiresWriting(m.ReportColumn));
					filteredQueryMeasures = measures.Where(m => MeasureColumnFunctionRequiresWriting(m.ReportColumn));

					// Need to make sure we have a select list to work with first
					filteredMeasures = GetOrCreateAddColumns(ref topExpr).AliasedColumns;
					if (measureBoolExpr != null)
						topExpr = filter = CreateFilter(topExpr, measureBoolExpr);

					addColumns = CreateAddColumns(ref topExpr);
				}
				else
				{
					// Either one type of column or the two different types are intermingled
					addColumns = GetOrCreateAddColumns(ref topExpr);

					if (measureBoolExpr != null)
						topExpr = filter = CreateFilter(topExpr, measureBoolExpr);
				}

				measureColumns = addColumns.AliasedColumns;
			}

			if (filteredQueryMeasures != null)
			{
				AddMeasures(filteredQueryMeasures, queryColumns, filteredMeasures, blankFilterClause, andFilterClause);
				AddMeasures(remainingMeasures, queryColumns, measureColumns, null, null);
			}
			else
				AddMeasures(remainingMeasures, queryColumns, measureColumns, blankFilterClause, andFilterClause);
		}

		internal void AddMeasures(IEnumerable<QueryColumn> measures, List<QueryColumn> queryColumns, List<AliasedColumnExpression> measureColumns, BooleanStringExpression? blankFilterClause, BooleanAndExpression? andFilterClause)
		{
			string? operand = null;

			foreach (var qc in measures)
			{
				MeasureColumn m = (MeasureColumn)qc.ReportColumn;
				ColumnExpression? columnExpr = new MeasureColumnExpression(this)
				{
					Measure = m
				};

				// Ignore wraps the expression of helper columns, such as format-string measures,
				// which are queried but are not report columns.
				if (qc.Ignore)
				{
					columnExpr = new Ignore(this)
					{
						InnerExpression = columnExpr
					};
				}

				AliasedColumnExpression newCol = new AliasedColumnExpression(this)
				{
					CanUseAlias = true,
					Alias = GetAlias(m),
					Column = columnExpr
				};

				measureColumns.Add(newCol);

				// When measure filters exist, only the filtered measures add to the blank clause,
				// joined with &&, so each must be non-blank. Otherwise every measure adds, joined
				// with ||, so a row stays if any measure is non-blank.
				if (andFilterClause != null)
				{
					if (MeasureColumnFunctionRequiresWriting(m))
					{
						ColumnFilterExpression measureFilter = new ColumnFilterExpression(this);

						measureFilter.Column = newCol;
						// This cast holds because MeasureColumnFunctionRequiresWriting has already
						// checked that the function is a TableFilter.
						measureFilter.Filter = ((TableFilter)m.Function).Filter;
						andFilterClause.Expressions.Add(measureFilter);

						if (blankFilterClause != null)
						{
							blankFilterClause.Expression += operand + "Not IsBlank(" + newCol.Dax + ")";
							operand = " && ";
						}
					}
				}
				else if (blankFilterClause != null)
				{
					blankFilterClause.Expression += operand + "Not IsBlank(" + newCol.Dax + ")";
					operand = " || ";

				}

				qc.DaxColumn = newCol;
				queryColumns.Add(qc);
			}
		}

		internal void AddNoMeasureFilters(ref TableExpression? topExpr)
		{
			// Add filters to remove Dimension rows w/o Facts
			if (this._alloc.RequiresNoMeasureFilters && this.SelectDimensionTables.Any() && this.SelectFactTables.Any())
			{
				Filter dimFilter = new Filter(this);
				{
					var filterClause = new BooleanStringExpression(this);
					dimFilter.FilterClause = filterClause;
					string? operand = "";
					foreach (string tableName in this.SelectFactTables)
					{
						filterClause.Expression += operand + "Not(IsBlank(Calculate(CountRows(" + _de.GetTableProp(this.Connection, tableName, "XL3_TABLE_QUERY_NAME") + "))))";
						operand = " && ";
					}
					dimFilter.Table = topExpr;
					topExpr = dimFilter;
				}
			}
		}

		IAliasedColumns GetOrCreateAddColumns(ref TableExpression? topExpr)
		{
			if (!(topExpr is IAliasedColumns addColumns))
			{
				addColumns = CreateAddColumns(ref topExpr);
			}

			return addColumns;
		}

		IAliasedColumns CreateAddColumns(ref TableExpression? topExpr)
		{
			AddColumns addColumns = _alloc.CreateAddColumns();
			addColumns.Table = topExpr;
			topExpr = addColumns;
			return addColumns;
		}

		Filter CreateFilter(TableExpression topExpr, BooleanExpression measureBoolExpr)
		{
			Filter filter = new Filter(this)
			{
				Table = topExpr,
				FilterClause = measureBoolExpr
			};

			return filter;
		}
		#endregion

		#region Filter Columns

		internal TableExpression CreateWhereFilter(Column col)
		{
			TableExpression tf;

			if (col is HierarchyColumn)
			{
				HierarchyColumn? hc = (HierarchyColumn)col;

				Table tblExpr = new Table(this)
				{
					Name = hc.TableName
				};

				tf = CreateColumnFunction(tblExpr, null, col.Function);
			}
			else if (col is MemberColumn)
			{
				ColumnExpression expr = ColumnExpression.Create(this, col);

				Values tbl = new Values(this)
				{
					Column = expr
				};

				tf = CreateColumnFunction(tbl, expr, col.Function);
			}
			else
				throw new NotImplementedException();

			return tf;
		}

		internal TableExpression CreateDrillFilter(HierarchyColumn.HierarchyLevel drillLevel)
		{
			//Create the table expression
			ColumnExpression expr = ColumnExpression.Create(this, drillLevel.Column);

			Values tbl = new Values(this);
			tbl.Column = expr; //Measure drills don't apply to measure columns

			TableFilter filter = new TableFilter();
			IFilterItem? filterItem;
			switch (drillLevel.DataType)
			{
				case DataTypes.Boolean:
					filterItem = new BoolArrayFilterItem(new BoolArrayVariable(drillLevel.DrilledMembers.OfType<bool>().ToArray()));
					break;
				case DataTypes.DateTime:
					filterItem = new DateTimeArrayFilterItem(new DateTimeArrayVariable(drillLevel.DrilledMembers.OfType<DateTime>().ToArray()));
					break;
				case DataTypes.Numeric:
					filterItem = new DoubleArrayFilterItem(new DoubleArrayVariable(drillLevel.DrilledMembers.OfType<double>().ToArray()));
					break;
				case DataTypes.String:
					filterItem = new StringArrayFilterItem(new StringArrayVariable(drillLevel.DrilledMembers.OfType<string>().ToArray()));
					break;
				default:
					throw new NotImplementedException();
			}
			filter.Filter = filterItem;

			return CreateColumnFunction(tbl, expr, filter);
		}

		internal TableExpression FilterSelectColumns(TableExpression? tblExpr, ColumnExpression colExpr, TableFunction columnFunction)
		{
			if (_alloc.TryFilterSelectColumns(ref tblExpr, colExpr, columnFunction))
			{
				return tblExpr;
			}
			else
			{
				// Create a new filter out of the column filter info
				return CreateColumnFunction(tblExpr, colExpr, columnFunction);
			}
		}

		protected internal virtual TableExpression CreateColumnFunction(TableExpression? tblExpr, ColumnExpression? colExpr, TableFunction? columnFunction)
		{
			// If there are any filters to the column create them now
			if (columnFunction == null)
				return tblExpr;

			TableExpression tf;
			if (columnFunction is TableFilter)
			{
				var tblFilter = (TableFilter)columnFunction;
				Filter filter = new Filter(this)
				{
					Table = tblExpr,
					FilterClause = CreateFilter(colExpr, tblFilter.Filter)
				};
				tf = filter;
			}
			else if (columnFunction is TableRanking)
			{
				var tblRank = (TableRanking)columnFunction;

				TopN t = new TopN(this)
				{
					IsTop = tblRank.IsTop.Value,
					Count = tblRank.Count.Value,
					Table = tblExpr,
					OrderBy = ColumnExpression.Create(this, tblRank.OrderByColumn)
				};
				tf = t;
			}
			else
				throw new NotImplementedException();

			// Column functions form a chain, so each one is applied around the previous result in
			// turn, outermost last. The chain ends when Function is null.
			return CreateColumnFunction(tf, colExpr, columnFunction.Function);
		}

		public BooleanExpression CreateFilter(ColumnExpression colExpr, IFilterItem filter)
		{
			ColumnFilterExpression colFilter = new ColumnFilterExpression(this)
			{
				Column = colExpr,
				Filter = filter
			};
			return colFilter;
		}
		#endregion

		#region Column Ordering

		#region Ordering

		private void AddOrderByColumns(List<QueryColumnCollection> select, List<QueryColumn> measures, List<QueryColumn> orderby)
		{
			// Order the SELECT query columns according to column definitions
			for (int i = 0; i < orderby.Count; i++)
			{
				int idx = i;
				MemberColumn column = (MemberColumn)(orderby[i].ReportColumn);
				// Check for hierarchy drills
				HierarchyColumn? drillHierarchy = column as HierarchyColumn;
				if (drillHierarchy != null)
				{
					// Order by the selection level
					column = GetHierarchySelectionLevel(drillHierarchy);
				}

				switch (column.SortOrder)
				{
					case MemberSortOrders.Ascending:
					case MemberSortOrders.Descending:
					default:
						{
							string? orderByColumn = _de.GetTableColumnProp(_rep.Connection, column.TableName, column.ColumnName, "XL3_ORDER_BY_COLUMN");
							if (!string.IsNullOrEmpty(orderByColumn))
							{
								QueryColumn orderQCol;
								// Add the column to the select columns 
								if (!TryFindSelectColumn(select, column.TableName, orderByColumn, out QueryColumnCollection qcs, out orderQCol))
								{
									// The order-by column is not selected yet, so it is added to
									// the same group as the column it sorts. It is added as a
									// hidden column with report index -1.
									MemberColumn orderCol = (MemberColumn)_de.InitTableColumn(_rep.Connection, column.TableName, orderByColumn);
									orderCol.SortOrder = column.SortOrder;
									orderQCol = new QueryColumn(orderCol, -1, null);
									if (drillHierarchy == null)
									{
										// The sorted column itself is assumed to be in select
										// already, since it came from the select list.
										TryFindSelectColumn(select, column.TableName, column.ColumnName, out QueryColumnCollection mcs, out QueryColumn mc);
										mcs.Add(orderQCol);
									}
									else
									{
										TryFindSelectHierarchyColumn(select, drillHierarchy.TableName, drillHierarchy.HierarchyName, out QueryColumnCollection hcs, out QueryColumn hc);
										hcs.Add(orderQCol);
									}
								}

								orderby.Insert(idx, orderQCol);
								// Skip the next item in the list
								// becuase we have added a new one
								i++;
							}
						}
						break;
					case MemberSortOrders.Selected:
						if (column.Function is TableFilter tableFilter && tableFilter.Filter is OrFilterItem oFilterItem && this.ColumnFunctionRequiresWriting(column.Function, false))
						{
							StringBuilder sbIf = new StringBuilder();
							string? colExpr = _de.GetTableColumnProp(_rep.Connection, column.TableName, column.ColumnName, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
							int i2 = 0;
							sbIf.Append("if(HasOneValue(" + colExpr + "), ");
							// Each filter value in the Or list gets a nested if that returns its
							// position, so rows sort in the order the filter lists its values.
							// Values outside the list give Blank(). For two values the result is
							// if(HasOneValue(c), if(c=a,0, if(c=b,1, Blank()))).
							this.IterateFilterItems(oFilterItem.Items,
								/* string */
								s =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(s) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* int */
								i1 =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(i1) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* double */
								d =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(d) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* bool */
								bol =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(bol) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* DateTime */
								dt =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(dt) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* int? */
								i1 =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(i1) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* double? */
								d =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(d) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* bool? */
								bol =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(bol) + ", " + i2.ToString() + ", ");
									i2++;
								},
								/* DateTime? */
								dt =>
								{
									sbIf.Append("if(Values(" + colExpr + ")=" + DataAccessorBase.ToDaxString(dt) + ", " + i2.ToString() + ", ");
									i2++;
								});
							sbIf.Append("Blank())");
							// One closing bracket is added for each nested if. Those for
							// HasOneValue and Blank() were closed above.
							sbIf.Append(")".Repeat(i2));

							// With no filter values nothing replaces the order entry, so the
							// column keeps its normal sort.
							if (i2 > 0)
							{
								CalculatedMeasure dynamicMeasure = new CalculatedMeasure(column.TableName, sbIf.ToString(), null);
								MeasureColumnExpression dynamicExpression = new MeasureColumnExpression(this) { Measure = dynamicMeasure };
								QueryColumn dynamicQColumn = new QueryColumn(dynamicMeasure, -1, dynamicExpression);
								orderby[i] = dynamicQColumn;
							}
						}

						break;
				}

				// Add a sort by ranking if necessary
				if (TryFindRanking(column.Function, out TableRanking? rank))
				{
					ColumnExpression rankExpr = ColumnExpression.Create(this, rank.OrderByColumn);
					// A top ranking sorts descending, so that the highest values come first.
					rankExpr.SortAscending = !rank.IsTop.Value;
					QueryColumn rankqc = new QueryColumn(rank.OrderByColumn, -1, rankExpr);
					orderby.Insert(idx, rankqc);
					i++;
				}

			}
		}



		internal MemberColumn GetHierarchySelectionLevel(HierarchyColumn hc)
		{
			MemberColumn column;
			HierarchyColumn.HierarchyLevel hl = hc.DrillLevels.CurrentSelectionLevel;
			// May not be a drill (user could drill to lower level without selecting any values
			if (hl == null)
			{
				// No drill, therefore restrict to the top level
				Dictionary<string, string>? topLvl = this.DataEngine.GetTableHierarchyLevels(this.Connection, hc.TableName, hc.HierarchyName).First(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"]) == 0);
				column = this.DataEngine.InitTableLevelColumn(this.Connection, hc.TableName, hc.HierarchyName, topLvl["XL3_TABLEHIERLVL_NAME"]);
			}
			else
			{
				column = (MemberColumn)hl.Column;
			}
			// The hierarchy's sort order is copied onto the level column, and this changes the
			// shared column object.
			column.SortOrder = hc.SortOrder;

			return column;
		}

		#endregion

		#region Find Columns

		bool TryFindSelectHierarchyColumn(List<QueryColumnCollection> select, string tableName, string hierarchyName, out QueryColumnCollection cols, out QueryColumn col)
		{
			return TryFindSelectColumn(select, tc =>
			{
				HierarchyColumn hc = tc as HierarchyColumn;
				return hc != null
					&& hc.TableName == tableName
					&& hc.HierarchyName == hierarchyName;
			}, out cols, out col);
		}

		private bool TryFindSelectColumn(List<QueryColumnCollection> select, string tableName, string columnName, out QueryColumnCollection cols, out QueryColumn col)
		{
			return TryFindSelectColumn(select, tc => tc.TableName == tableName
					&& tc.ColumnName == columnName, out cols, out col);
		}

		private bool TryFindSelectColumn(List<QueryColumnCollection> select, Predicate<MemberColumn> predicate, out QueryColumnCollection cols, out QueryColumn col)
		{
			foreach (QueryColumnCollection columns in select)
			{
				foreach (QueryColumn column in columns)
				{
					MemberColumn c = (MemberColumn)(column.ReportColumn);
					if (predicate(c))
					{
						cols = columns;
						col = column;
						return true;
					}
				}
			}

			cols = null;
			col = null;
			return false;
		}

		#endregion

		#endregion

		#region Post Processing

		#region Column Name Mapping
		private string[] GetColumnNameMapping(List<QueryColumn> queryColumns)
		{
			// Create the column name array
			// which will be a size corresponding to the length of the query columns and
			// will contain each alias corresponding to the level (or whatever) for each column in its index
			// If there are no overrides then null is returned
			string[] columnNames = new string[queryColumns.Count];
			bool hasItems = false;

			for (int i = 0; i < columnNames.Length; i++)
			{
				Column? col = queryColumns[i].ReportColumn;
				LevelColumn? lvlCol = null;

				// Is there a level?
				if (col is LevelColumn)
				{
					// This will either be an unformatted level column or
					// a formatted column so a well suited to reading the column info off
					lvlCol = (LevelColumn)col;
				}
				else if (col is HierarchyColumn col2)
				{
					HierarchyColumn.HierarchyLevel hl = col2.DrillLevels.CurrentSelectionLevel;
					if (hl != null)
					{
						lvlCol = hl.Column as LevelColumn;
					}
				}

				if (lvlCol != null)
				{
					// Get the table hierarchy level
					Dictionary<string, string>? hlvlProp = DataEngine.GetTableHierarchyLevel(this._rep.Connection, lvlCol.TableName, lvlCol.HierarchyName, lvlCol.LevelName);
					// Get the caption for the level column
					string? caption = hlvlProp["XL3_TABLEHIERLVL_CAPTION"];
					// Get the caption for the column that the level is based on
					// this will either get the column caption for the level
					// or it will be the level column caption
					string? lvlcol = DataEngine.GetTableColumnProp(_rep.Connection, lvlCol.TableName, hlvlProp["XL3_TABLEHIERLVL_COLUMN"], "XL3_COLUMN_CAPTION");

					// Has the caption for the level been changed to something else?
					if (caption != lvlcol)
					{
						// Remember that we need to use the name array
						columnNames[i] = caption;
						hasItems = true;
					}
				}
			}

			if (!hasItems)
				return null;

			return columnNames;

		}
		#endregion

		#region Column Mapping
		private static int[] GetColumnMapping(List<QueryColumn> queryColumns)
		{

			// Each result column's report index. Hidden helper columns carry -1, so any of them
			// makes the map differ from the identity and forces the adjusting handler.
			var colMap = queryColumns.Select(c => c.ReportIndex).ToArray();
			for (int i = 0; i < colMap.Length; i++)
			{
				// The mapping is only returned when some position differs from its index. For
				// example [0,1,2] gives null, while [1,0,2] or [0,-1] is returned.
				if (colMap[i] != i)
				{
					return colMap;
				}

			}
			return null;
		}
		#endregion

		#region Format Column Mapping
		private static int[]? GetFormatStringMapping(List<QueryColumn> queryColumns, int[] columnMapping)
		{
			// A format-string measure is assumed to sit directly after the measure it formats, so
			// its entry points at index i - 1. AddSelectColumns adds them in that order, so the
			// two must be kept adjacent. With measures at positions 3 and 4, position 4 maps to 3
			// here and then to that column's report index.
			int[] map = queryColumns.Select((c, i) => c.Usage == "XL3_FORMAT_STRING_MEASURE" ? i - 1 : -1).ToArray();
			for (int i = 0; i < map.Length; i++)
			{
				if (map[i] != -1)
				{
					// columnMapping is null when no reordering was needed, and this line then
					// throws whenever a format-string measure exists. The call order in
					// CreateReaderHandler passes the same mapping that wrapped the handler.
					map[i] = columnMapping[map[i]];
				}
			}

			// Look for any item that has not been set to -1
			for (int i = 0; i < map.Length; i++)
			{
				if (map[i] != -1)
				{
					return map;
				}
			}

			// No items in the array
			return null;
		}
		#endregion

		#endregion

		#region Other helper functions
		internal string GetAlias(Column col)
		{
			string? alias = col.Caption;

			if (col is CalculatedMeasure cm && this.DataEngine.IsDaxColonMeasure(cm.Dax.Value, out string vAlias, out string vDax))
			{
				if (!StringExtensions.IsNullOrEmpty(vAlias))
					alias = vAlias;
			}

			// A column without a caption still gets the alias "?", so that the generated DAX is
			// valid.
			if (StringExtensions.IsNullOrEmpty(alias))
				alias = "?";

			return alias;
		}

		private int _xl3measureidx = 0;
		private List<Tuple<string, string, string>> _registeredMeasures = new List<Tuple<string, string, string>>();

		internal string RegisterMeasure(string table, string dax)
		{
			string measurename;
			// Identical table and DAX pairs reuse one generated name, so the same calculation is
			// defined only once.
			if (!TryGetExistingRegisteredMeasure(table, dax, out measurename))
			{
				//No existing measure with these details found so create a new one
				measurename = "__xl3measure" + this._xl3measureidx.ToString() + "__";
				this._xl3measureidx++;
				this._registeredMeasures.Add(Tuple.Create(table, measurename, dax));
			}
			return measurename;
		}

		internal string RegisterMeasure(string table, string dax, string? caption)
		{
			if (StringExtensions.IsNullOrEmpty(table))
			{
				// With no table given, the measure is attached to the first table in name order,
				// which keeps the choice repeatable between runs.
				var tables = this._de.GetTables(this.Connection, false);   
				table = tables.OrderBy(t => t["XL3_TABLE_NAME"]).First()["XL3_TABLE_NAME"];
			}

			if (StringExtensions.IsNullOrEmpty(caption))
				return RegisterMeasure(table, dax);

			// A captioned measure is skipped only when table, caption and DAX all match. The same
			// caption with different DAX is added again as a second definition.
			if (!TryGetExistingRegisteredMeasure(table, dax, caption))
				this._registeredMeasures.Add(Tuple.Create(table, caption, dax));

			return caption;
		}

		/// <summary>
		/// Finds the first measure that has the same table and calculation as the supplied one.
		/// </summary>
		/// <param name="table">The table for this measure (this is required for TMSL but not currently for SSAS-Tabular).</param>
		/// <param name="dax">The dax expression that makes up the measure.</param>
		private bool TryGetExistingRegisteredMeasure(string table, string dax, out string measurename)
		{
			foreach (Tuple<string, string, string> meas in this._registeredMeasures)
			{
				if (meas.Item1 == table && meas.Item3 == dax)
				{
					measurename = meas.Item2;
					return true;
				}
			}
			measurename = null;
			return false;
		}

		private bool TryGetExistingRegisteredMeasure(string table, string dax, string measurename)
		{
			foreach (Tuple<string, string, string> meas in this._registeredMeasures)
			{
				if (meas.Item1 == table && meas.Item2 == measurename && meas.Item3 == dax)
				{
					return true;
				}
			}
			return false;
		}

		#region Variables

		/// <summary>
		/// Gets or sets whether to create a variable rather than putting a Calculate statement
		/// in an expression when it is needed.
		/// </summary>
		/// <remarks>
		/// Variables can save the engine computing the same function/single row of data multiple times.
		/// Requires SQL 2016+.
		/// </remarks>
		internal bool UseVariables
		{
			get { return this.Report.UseVariables && this.SupportsVar; }
		}

		private List<Tuple<string, DaxExpression>> _registeredVariables = new List<Tuple<string, DaxExpression>>();

		internal string RegisterVariable(DaxExpression expression)
		{
			// Variables share the counter with measures, so names never repeat across the two
			// kinds within one Query.
			string variablename = "__xl3variable" + this._xl3measureidx.ToString() + "__";
			this._xl3measureidx++;
			this._registeredVariables.Add(Tuple.Create(variablename, expression));
			expression.VariableName = variablename;
			return variablename;
		}

		#endregion

		/// <summary>
		/// Determines whether a drilled level requires writing.
		/// </summary>
		/// <param name="lvl">The level to consider.</param>
		/// <returns>True if it requires writing else false.</returns>
		/// <summary>
		/// Calls the action for the value type of each value of the filter items: the value of a
		/// single item, every value of an array item.
		/// </summary>
		internal void IterateFilterItems(IEnumerable<IFilterItem> items, Action<string> onString, Action<int> onInt, Action<double> onDouble, Action<bool> onBool, Action<DateTime> onDateTime,
			Action<int?> onIntNull, Action<double?> onDoubleNull, Action<bool?> onBoolNull, Action<DateTime?> onDateTimeNull)
		{
			foreach (var item in items)
			{
				switch (item)
				{
					case FilterItem<string> f: onString(f.Value?.Value); break;
					case FilterItem<int> f: onInt(f.Value.Value); break;
					case FilterItem<double> f: onDouble(f.Value.Value); break;
					case FilterItem<bool> f: onBool(f.Value.Value); break;
					case FilterItem<DateTime> f: onDateTime(f.Value.Value); break;
					case FilterItem<int?> f: onIntNull(f.Value?.Value); break;
					case FilterItem<double?> f: onDoubleNull(f.Value?.Value); break;
					case FilterItem<bool?> f: onBoolNull(f.Value?.Value); break;
					case FilterItem<DateTime?> f: onDateTimeNull(f.Value?.Value); break;
					case ArrayFilterItem<string> f: foreach (var v in f.GetFilters()) onString(v); break;
					case ArrayFilterItem<int> f: foreach (var v in f.GetFilters()) onInt(v); break;
					case ArrayFilterItem<double> f: foreach (var v in f.GetFilters()) onDouble(v); break;
					case ArrayFilterItem<bool> f: foreach (var v in f.GetFilters()) onBool(v); break;
					case ArrayFilterItem<DateTime> f: foreach (var v in f.GetFilters()) onDateTime(v); break;
					case ArrayFilterItem<int?> f: foreach (var v in f.GetFilters()) onIntNull(v); break;
					case ArrayFilterItem<double?> f: foreach (var v in f.GetFilters()) onDoubleNull(v); break;
					case ArrayFilterItem<bool?> f: foreach (var v in f.GetFilters()) onBoolNull(v); break;
					case ArrayFilterItem<DateTime?> f: foreach (var v in f.GetFilters()) onDateTimeNull(v); break;
					case CombinationFilterItem c: IterateFilterItems(c.Items, onString, onInt, onDouble, onBool, onDateTime, onIntNull, onDoubleNull, onBoolNull, onDateTimeNull); break;
				}
			}
		}

		internal static bool DrillRequiresWriting(HierarchyColumn.HierarchyLevel lvl)
		{
			return lvl.DrilledMembers.Count > 0;
		}

		/// <summary>
		/// Determines whether a column requires writing.
		/// </summary>
		/// <param name="col">The column to consider.</param>
		/// <returns>True if it requires writing else false.</returns>
		protected bool MeasureColumnFunctionRequiresWriting(Column col)
		{
			return col.Function is TableFilter && this.ColumnFunctionRequiresWriting(col.Function, false);
		}

		/// <summary>
		/// Determines whether a column function requires writing.
		/// </summary>
		/// <param name="func">The function to consider.</param>
		/// <param name="IgnoreEmptyFilters">If true, any filters which are empty (or consist of empty filters or) won't be considered. This is so that empty filters can be ignored when filtering on a measure. Ignored filters will return the nothing at all. Empty filters, however, will still return all records.</param>
		/// <returns>True if it requires writing else false.</returns>
		protected internal virtual bool TableFunctionRequiresWriting(TableFunction func, bool IgnoreEmptyFilters)
		{
			return this.ColumnFunctionRequiresWriting(func, IgnoreEmptyFilters);
		}

		/// <summary>
		/// Determines whether a column function requires writing.
		/// </summary>
		/// <param name="func">The function to consider.</param>
		/// <param name="IgnoreEmptyFilters">If true, any filters which are empty (or consist of empty filters or) won't be considered. This is so that empty filters can be ignored when filtering on a measure. Ignored filters will return the nothing at all. Empty filters, however, will still return all records.</param>
		/// <returns>True if it requires writing else false.</returns>
		protected internal virtual bool ColumnFunctionRequiresWriting(TableFunction func, bool IgnoreEmptyFilters)
		{
			if (func == null)
				return false;

			if (func is TableFilter tblFilter)
			{
				if (tblFilter.Filter == null)
					return false;
				else if (tblFilter.Filter is CombinationFilterItem combFilterItem)
				{
					bool empty = false;
					// If no items have been selected then return an true apart from those located in the tuple
					if (combFilterItem.Items.Count == 0)
					{
						empty = true;
					}
					else if (IgnoreEmptyFilters)
					{
						if (this.IsEmptyFilter(combFilterItem))
							empty = true;
					}

					// An empty combination filter still needs writing if a function further down
					// the chain does.
					return !empty || this.ColumnFunctionRequiresWriting(func.Function, IgnoreEmptyFilters);
				}
				else
					return true;
			}
			else if (func is TableValues tblValue)
			{
				// A values table with no columns, or with no data and no rows, filters nothing, so
				// it is not written.
				if (tblValue.Columns.Count == 0 || ((tblValue.Data == null || tblValue.Data.Value.GetLength(1) == 0) && (tblValue.Rows == null || !tblValue.Rows.Any())))
					return false;
			}

			return true;
		}

		internal bool IsEmptyFilter(IFilterItem filter)
		{
			if (filter is CombinationFilterItem combFilterItem)
			{
				if (combFilterItem.Items.Count == 0)
					return true;
				else if (combFilterItem.Items.Count == 1 && this.IsEmptyFilter(combFilterItem.Items[0]))
					return true;
				else
					return false;
			}
			else
				return this.IsEmptyFilterArray<string>(filter) || IsEmptyFilterArray<int>(filter) || IsEmptyFilterArray<double>(filter) || IsEmptyFilterArray<DateTime>(filter) || IsEmptyFilterArray<bool>(filter);
		}

		private bool IsEmptyFilterArray<T>(IFilterItem filter)
		{
			return filter is ArrayFilterItem<T> arrFilter
				&& arrFilter.GetFilters().Count == 0
				&& this.GetDaxColonFilters(arrFilter.Values).Count == 0;
		}

		internal List<string> GetDaxColonFilters(IVariable v)
		{
			string[] stuff = v.GetValuesOfType<string>();
			List<string> daxColonMeasureFilters = new List<string>();
			if (stuff.Length > 0)
			{ 
				foreach (string item in stuff)
				{
					if (this._de.IsDaxColonFilter(item, out string vTable, out string vFilterdax))
					{
						daxColonMeasureFilters.Add(vFilterdax);
					}
				}
			}
			return daxColonMeasureFilters;
		}

		#region Ranking

		internal static bool TryFindRanking(TableFunction? tableFunction, out TableRanking? ranking)
		{
			if (tableFunction == null)
			{
				ranking = null;
				return false;
			}

			ranking = tableFunction as TableRanking;
			if (ranking != null)
				return true;

			// Gotta recursive on this one
			return Query.TryFindRanking(tableFunction.Function, out ranking);
		}

		#endregion

		#endregion

	}
}
