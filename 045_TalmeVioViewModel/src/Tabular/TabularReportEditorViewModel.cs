/*
 * Edits a tabular report that belongs to a table: the table's query is cast to a TabularReport,
 * and a designer, a column-set view model and a table picker are built around it. Column edits go
 * through the designer or the report itself, then UpdateColumns refreshes the column sets and
 * recomputes which tables can still be combined. Filter edits turn incoming values into typed
 * filter items, chosen by the column's data type, and store them in the column's combination
 * filter. Favourites are read from settings under the connection's key and written back there, and
 * loading one replaces the report's XML and rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using Column = TalmeVio.Data.TabularDefinition.Column;

namespace TalmeVio.ViewModel.Tabular
{
	/// <summary>
	/// EditingObject is the table passed in, so the base class's edit and cancel handling works on
	/// that table.
	/// </summary>
	public class TabularReportEditorViewModel : SerialisableObjectViewModelBase
	{
		public override string HelpUrl => "https://help.example/tabular-designer-a71cd533-32e8-4dfa-925c-54e2013cd2ba";

		public TabularReportEditorViewModel(ApplicationContext ctx, Model.Table table)
			: base(ctx)
		{
			// Table must be set first, because TabularReport and Connection read Table.Query; the
			// cast in TabularReport throws if that query is another kind.
			EditingObject = Table = table;
			AvailableTables = new TabularObjectPickerViewModel { Connection = TabularReport.Connection };
			Designer = new ReportDesigner(DataEngine, TabularReport);
			ColumnSets = new ColumnSetsViewModel(ctx, TabularReport);
			// Favourites and enabled tables both depend on Connection, so they are computed only
			// after the report and column sets exist.
			UpdateFavourites();
			UpdateEnabledTables();
		}

		public Model.Table Table { get; private set; }

		public TabularReport TabularReport => (TabularReport)Table.Query;

		public ReportDesigner Designer { get; private set; }

		public Connection Connection => TabularReport.Connection;

		public TabularObjectPickerViewModel AvailableTables { get; private set; }

		/// <summary>
		/// Hierarchy columns are always typed as strings; any other column's type comes from the
		/// data engine's column data type property for its table and column.
		/// </summary>
		public DataTypes GetColumnDataType(Column col)
		{
			if (col is HierarchyColumn)
			{
				return DataTypes.String;
			}

			return TalmeVio.Data.Properties.Column.GetDataType(DataEngine.GetTableColumnProp(Connection, col.TableName, col.ColumnName, "XL3_COLUMN_DATATYPE"));
		}

		public override void CancelEdit()
		{
			base.CancelEdit();
			// After the base class restores the edited object, the report is rebuilt so the
			// engine's view of it matches the restored definition.
			DataEngine.RebuildReport(TabularReport);
		}

		#region ColumnSets

		public ColumnSetsViewModel ColumnSets { get; set; }

		public IEnumerable<ColumnViewModel> SelectColumns => ColumnSets[ColumnPositions.Select];

		public IEnumerable<ColumnViewModel> WhereColumns => ColumnSets[ColumnPositions.Where];

		/// <summary>
		/// True when the connection's database reports support for aggregating table columns.
		/// </summary>
		public bool CanAggregate => Model.DatabaseCapabilities.Enabled(DataEngine, Connection, Model.DatabaseCapabilities.Capabilities.AggregateTableColumns);

		/// <summary>
		/// Every column change ends here, so the column sets and the enabled-table list stay in
		/// step with the report.
		/// </summary>
		private void UpdateColumns()
		{
			ColumnSets.UpdateColumns(TabularReport);

			UpdateEnabledTables();
		}

		internal CombinationFilterItem GetSelectionFilterCollection(Column column)
		{
			return TableController.GetSelectionFilterCollection(column);
		}

		public void AddColumn(Column col, ColumnPositions position, int index)
		{
			Designer.AddColumns(new Tuple<ColumnPositions, int>(position, index), new[] { col });
			UpdateColumns();
		}

		/// <summary>
		/// An index of -1 appends at the end of the target position; any other non-negative index
		/// inserts there. A null colvm moves nothing, but the column sets are still refreshed.
		/// </summary>
		public void MoveColumn(ColumnViewModel colvm, ColumnPositions position, int index = -1)
		{
			if (colvm != null)
			{
				Column col = colvm.Column;

				// inserts it according to the index passed in, if position is within
				// the start & end positions for its specific ColumnCollection its added
				if (col is TableColumn)
				{
					if (index > -1)
						TabularReport.InsertColumn((TableColumn)col, position, index);
					else
						TabularReport.AddColumn((TableColumn)col, position);
				}
				else if (col is HierarchyColumn)
				{
					if (index > -1)
						TabularReport.InsertHierarchy((HierarchyColumn)col, position, index);
					else
						TabularReport.AddHierarchy((HierarchyColumn)col, position);
				}
				else if (col is LevelColumn)
				{
					if (index > -1)
						TabularReport.InsertLevel((LevelColumn)col, position, index);
					else
						TabularReport.AddLevel((LevelColumn)col, position);
				}
				else if (col is Measure)
				{
					if (index > -1)
						TabularReport.InsertMeasure((Measure)col, position, index);
					else
						TabularReport.AddMeasure((Measure)col, position);
				}
				else if (col is KpiPart)
				{
					if (index > -1)
						TabularReport.InsertKpiPart((KpiPart)col, position, index);
					else
						TabularReport.AddKpiPart((KpiPart)col, position);
				}
				else if (col is MetricColumn)
				{
					// Unlike the first five branches, this one and the two below remove the column
					// from the report before re-adding it. MetricColumn is tested before
					// ColumnAggregation, so a column matching both takes this branch.
					TabularReport.RemoveColumn((MetricColumn)col);
					if (index > -1)
						TabularReport.InsertColumnAggregation((ColumnAggregation)col, position, index);
					else
						TabularReport.AddColumnAggregation((ColumnAggregation)col, position);
				}
				else if (col is ColumnAggregation)
				{
					TabularReport.RemoveColumn((ColumnAggregation)col);
					if (index > -1)
						TabularReport.InsertColumnAggregation((ColumnAggregation)col, position, index);
					else
						TabularReport.AddColumnAggregation((ColumnAggregation)col, position);
				}
				else if (col is CalculatedMeasure)
				{
					TabularReport.RemoveColumn((CalculatedMeasure)col);
					if (index > -1)
						TabularReport.InsertCalculatedMeasure((CalculatedMeasure)col, position, index);
					else
						TabularReport.AddCalculatedMeasure((CalculatedMeasure)col, position);
				}
				else
				{
					// Any other column type is unsupported and throws, leaving the report
					// unchanged.
					throw new NotImplementedException();
				}
			}

			UpdateColumns();
		}

		/// <summary>
		/// Replaces the column's whole filter list with items built from values. A null values or
		/// colvm leaves the existing filter untouched, while an empty list clears it.
		/// </summary>
		public void ReplaceFilterItems(ColumnViewModel colvm, List<object> values)
		{
			if (values != null && colvm != null)
			{
				var items = GetSelectionFilterCollection(colvm.Column);
				items.Items.Clear();

				foreach (var val in values)
				{
					IFilterItem filteritem = null;

					// Values that are already filter items are kept as they are; slicers and
					// ranges get array filter items; anything else is wrapped as a single typed
					// value.
					if (val is IFilterItem)
					{
						filteritem = (IFilterItem)val;
					}
					else if (val is DimensionSlicer)
					{
						filteritem = GetFilterItem(colvm.Column, (DimensionSlicer)val);
					}
					else if (val is Range)
					{
						filteritem = GetFilterItem(colvm.Column, (Range)val);
					}
					else if (val is TabularMemberNode)
					{
						// For a hierarchy member, one equality item is added per level from the
						// node up to the root, all combined with AND. For example, a node at level
						// 2 whose parent is at level 1 and grandparent at level 0 gives three
						// items, using the columns of DrillLevels[2], [1] and [0].
						filteritem = new AndFilterItem();

						// we need to get all levels above this list to filter on
						var node = (TabularMemberNode)val;

						var thcol = colvm as TableHierarchyViewModel;
						// If the column is not a hierarchy view model, the AND item stays empty
						// but is still added.
						if (thcol != null)
						{
							var levels = thcol.DrillLevels;
							var levelNumber = node.LevelNumber;

							while (node != null)
							{
								var itm = GetFilterItem(node.Column, node.Caption);
								itm.TableName = colvm.TableName;
								itm.ColumnName = levels[levelNumber].Column.ColumnName;
								((AndFilterItem)filteritem).Items.Add(itm);

								// move Up the hierarchy to get the next levels value
								node = node.Parent as TabularMemberNode;
								// Level number and node move up together, so DrillLevels must have
								// an entry for every level from the node's level down to 0.
								levelNumber--;
							}
						}
					}
					else
					{
						// handles all cases where we do not need to get a lower level to filter on
						filteritem = GetFilterItem(colvm.Column, val);
					}

					// A slicer or range on a column whose type has no matching case yields null
					// and is skipped.
					if (filteritem != null && colvm != null)
					{
						items.Items.Add(filteritem);
					}
				}
			}
		}

		/// <summary>
		/// Values are converted with "as", so a value of the wrong type becomes a null inner value
		/// instead of throwing. For example, the string "5" on a DateTime column gives a null date.
		/// </summary>
		internal IFilterItem GetFilterItem(Column col, object Value)
		{
			IFilterItem filteritem = null;

			var type = GetColumnDataType(col);
			switch (type)
			{
				case DataTypes.DateTime:
					var dt = Value as DateTime?;
					filteritem = new DateTimeNullFilterItem { Value = new DateTimeNullVariable(dt) };
					break;

				case DataTypes.Boolean:
					var b = Value as bool?;
					filteritem = new BoolNullFilterItem { Value = new BoolNullVariable(b) };
					break;

				case DataTypes.Numeric:
					// A boxed int gives an exact integer item; any other value is tried as a
					// double, so a boxed long or decimal ends up null.
					if (Value is int)
					{
						filteritem = new IntFilterItem { Value = new IntVariable((int)Value) };
					}
					else
					{
						var d = Value as double?;
						filteritem = new DoubleNullFilterItem { Value = new DoubleNullVariable(d) };
					}
					break;

				case DataTypes.String:
				// Unknown data types fall back to string filtering.
				default:
					var str = Value as string;
					filteritem = new StringFilterItem { Value = new StringVariable(str) };
					break;
			}

			return filteritem;
		}

		/// <summary>
		/// Builds an array filter whose values are read from the slicer in the workbook; returns
		/// null for data types outside the four handled.
		/// </summary>
		private IFilterItem GetFilterItem(Column col, DimensionSlicer slicer)
		{
			IFilterItem filteritem = null;

			var type = GetColumnDataType(col);
			switch (type)
			{
				case DataTypes.DateTime:
					filteritem = new DateTimeNullArrayFilterItem() { Values = new DimensionSlicerDateTimeNullArrayVariable(_ctx.Workbook, slicer) };
					break;

				case DataTypes.Boolean:
					filteritem = new BoolNullArrayFilterItem { Values = new DimensionSlicerBoolNullArrayVariable(_ctx.Workbook, slicer) };
					break;

				case DataTypes.Numeric:
					filteritem = new DoubleNullArrayFilterItem { Values = new DimensionSlicerDoubleNullArrayVariable(_ctx.Workbook, slicer) };
					break;

				case DataTypes.String:
					filteritem = new StringArrayFilterItem { Values = new DimensionSlicerStringArrayVariable(_ctx.Workbook, slicer) };
					break;

				default:
					break;
			}

			return filteritem;
		}

		/// <summary>
		/// Builds an array filter whose values come from the range, typed by the column; returns
		/// null for unhandled data types.
		/// </summary>
		private IFilterItem GetFilterItem(Column col, Range rng)
		{
			IFilterItem filteritem = null;

			var type = GetColumnDataType(col);
			switch (type)
			{
				case DataTypes.DateTime:
					filteritem = new DateTimeArrayFilterItem { Values = new DateTimeRangeVariableArray(rng) };
					break;

				case DataTypes.Boolean:
					filteritem = new BoolArrayFilterItem { Values = new BoolRangeVariableArray(rng) };
					break;

				case DataTypes.Numeric:
					filteritem = new DoubleArrayFilterItem { Values = new DoubleRangeVariableArray(rng) };
					break;

				case DataTypes.String:
					filteritem = new StringArrayFilterItem { Values = new StringRangeVariableArray(rng) };
					break;

				default:
					break;
			}

			return filteritem;
		}

		/// <summary>
		/// Switches the column's combination kind (for example AND versus OR) while keeping its
		/// items. It returns early when the filter is already of type T, and it assumes the
		/// column's function is a TableFilter.
		/// </summary>
		public void SetComboType<T>(MemberColumn col)
			where T : CombinationFilterItem, new()
		{
			var currentitems = GetSelectionFilterCollection(col);
			if (currentitems is T)
			{
				return;
			}

			var filter = (TableFilter)col.Function;
			var newitems = new T();
			newitems.Items.AddRange(currentitems.Items);
			filter.Filter = newitems;
		}

		/// <summary>
		/// Keys are display labels and values are the choices passed back to SetFilterItemOperator.
		/// The "divider" keys with null values mark separators. Items that are not comparisons get
		/// an empty menu.
		/// </summary>
		public Dictionary<string, object> GetFilterItemMenu(IFilterItem filteritem)
		{
			var mnu = new Dictionary<string, object>();

			var compfilteritem = filteritem as IComparisonFilterItem;
			if (compfilteritem != null)
			{
				mnu.Add("= " + TextResources.GetString("ComparisonOperators.Equals"), ComparisonOperators.EqualTo);
				mnu.Add("< " + TextResources.GetString("ComparisonOperators.LessThan"), ComparisonOperators.LessThan);
				mnu.Add("<= " + TextResources.GetString("ComparisonOperators.LessThanOrEqualTo"), ComparisonOperators.LessThanOrEqualTo);
				mnu.Add("> " + TextResources.GetString("ComparisonOperators.GreaterThan"), ComparisonOperators.GreaterThan);
				mnu.Add(">= " + TextResources.GetString("ComparisonOperators.GreaterThanOrEqualTo"), ComparisonOperators.GreaterThanOrEqualTo);
				mnu.Add("<> " + TextResources.GetString("ComparisonOperators.NotEqualTo"), ComparisonOperators.NotEqualTo);

				// String search options are shown only for string items, and AND/OR only for array
				// items; an item can get both groups.
				if (compfilteritem is IStringFilterItem)
				{
					mnu.Add("divider1", null);
					mnu.Add(TextResources.GetString("SearchStringTypes.BeginsWith"), SearchStringTypes.StartsWith);
					mnu.Add(TextResources.GetString("SearchStringTypes.NotBeginsWith"), SearchStringTypes.NotStartsWith);
					mnu.Add(TextResources.GetString("SearchStringTypes.Contains"), SearchStringTypes.Contains);
					mnu.Add(TextResources.GetString("SearchStringTypes.NotContains"), SearchStringTypes.NotContains);
					mnu.Add(TextResources.GetString("SearchStringTypes.EndsWith"), SearchStringTypes.EndsWith);
					mnu.Add(TextResources.GetString("SearchStringTypes.NotEndsWith"), SearchStringTypes.NotEndsWith);
				}
				if (compfilteritem is IArrayFilterItem)
				{
					mnu.Add("divider2", null);
					mnu.Add(TextResources.GetString("Or"), LogicalTypes.Or);
					mnu.Add(TextResources.GetString("And"), LogicalTypes.And);
				}
			}

			return mnu;
		}

		public void SetFilterItemOperator(IFilterItem filteritem, object val)
		{
			// A comparison operator and a string search type exclude each other: picking one
			// resets the other to its neutral value.
			if (val is ComparisonOperators)
			{
				((IComparisonFilterItem)filteritem).Operator = (ComparisonOperators)val;

				if (filteritem is IStringFilterItem)
				{
					((IStringFilterItem)filteritem).SearchType = SearchStringTypes.Unknown;
				}
			}
			else if (val is SearchStringTypes)
			{
				((IComparisonFilterItem)filteritem).Operator = ComparisonOperators.None;
				((IStringFilterItem)filteritem).SearchType = (SearchStringTypes)val;
			}
			else if (val is LogicalTypes)
			{
				((IArrayFilterItem)filteritem).Combinator = (LogicalTypes)val;
			}
			else
			{
				// Null or any value other than these three enum kinds is rejected; casting to an
				// interface the item does not implement also throws.
				throw new ArgumentException();
			}
		}

		/// <summary>
		/// A null aggregate removes the column's aggregation instead of setting one.
		/// </summary>
		public void SetColumnAggregation(ColumnViewModel colvm, TabularAggregateTypes? aggregate)
		{
			if (aggregate.HasValue)
				Designer.SetAggregationType(colvm.Column, aggregate.Value);
			else
				Designer.ClearAggregationType(colvm.Column);

			UpdateColumns();
		}
		#endregion

		#region Favourites

		/// <summary>
		/// A new collection is built on each call. It stays empty when there is no connection or no
		/// favourites are stored under the connection key, and only published tables are kept.
		/// </summary>
		private void UpdateFavourites()
		{
			Favourites = new ObservableCollection<PublishedTable>();

			List<PublishedFile> favourites;
			if (Connection != null
				&& _ctx.Settings.Favourites.TryGetValue(Connection.GetConnectionKey(), out favourites))
			{
				Favourites.AddRange(favourites.OfType<PublishedTable>());
			}
		}

		public ObservableCollection<PublishedTable> Favourites { get; set; }

		public void AddFavourite()
		{
			var name = "";
			// The dialog's result is copied into name only through the callback; a cancelled
			// dialog, or an empty name, adds nothing.
			if (FormExtensions.ShowDialog<IPromptText>(f => f.Prompt = GetString("AddFavoriteReport"), f => name = f.Result) == true)
			{
				if (String.IsNullOrEmpty(name))
				{
					// empty name - don't allow
					return;
				}

				var toSave = CreatePublishedTableFile(Table, name);

				// If the user declines to overwrite, the stored favourite is left as it was;
				// otherwise the old entry is deleted before the new one is added.
				if (_ctx.Settings.FavouriteExists(toSave))
				{
					if (FormExtensions.MessageBox(GetString("publishGridOverwrite"), GetString("TalmeVio")) != true)
					{
						return;
					}
					// delete the old favourite if we're overwriting
					_ctx.Settings.DeleteFavourite(toSave.Table.Query, toSave.PublicationInfo.Name);
				}

				_ctx.Settings.AddFavourite(toSave);
				UpdateFavourites();
			}
		}

		/// <summary>
		/// Loads the favourite of that name (one of the names GetFavourites lists) into the edited
		/// table's query and rebuilds it; an unknown name changes nothing.
		/// </summary>
		public void LoadFavourite(string name)
		{
			var favourite = Favourites.FirstOrDefault(f => f.PublicationInfo.Name == name);
			if (favourite == null)
			{
				return;
			}

			// The unknown-element reader is active only while the XML is assigned, so unrecognised
			// elements in the favourite are handled by DetachedUnknownElementReader.ReadCustomXml.
			// The connection update, rebuild and column refresh follow in that order.
			using (new TalmeVio.Xml.Serialization.UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				TabularReport.Xml = favourite.Table.Query.Xml;
			}
			_ctx.Workbook.UpdateConnection(TabularReport);
			DataEngine.RebuildReport(TabularReport);
			UpdateColumns();
		}

		private PublishedTable CreatePublishedTableFile(Model.Table oTbl, string strName)
		{
			var toSave = new PublishedTable();

			// The favourite stores the result of Clone instead of the edited table; session
			// calculations are attached only when the query has a connection.
			toSave.Table = oTbl.Clone(DataEngine, _ctx.Workbook);
			_ctx.Workbook.UpdateConnection(toSave.Table.Query);
			if (toSave.Table.Query.Connection != null)
			{
				toSave.Calculations = _ctx.Workbook.SessionCalculations[toSave.Table.Query.Connection];
			}
			// The publication is stamped with the local time and the current Windows account name.
			toSave.PublicationInfo = new PublishInfo
			{
				Name = strName,
				DatePublished = DateTime.Now,
				PublishedBy = System.Security.Principal.WindowsIdentity.GetCurrent().Name
			};

			return toSave;
		}

		#endregion Favourites

		#region Tables

		/// <summary>
		/// Each dictionary describes one table returned by the related-table lookup; null means no
		/// relationship-based restriction is applied.
		/// </summary>
		public List<Dictionary<string, string>> EnabledTables { get; private set; }

		private void UpdateEnabledTables()
		{
			// only allow unrelated tables to be combined if the connection doesnt support relationships
			if (!Settings.TabularDesignerDisableBasedOnRelationships ||
				!_ctx.DataEngine.GetProviderSupportsProp(Connection, "TABULAR_RELATIONSHIPS"))
			{
				EnabledTables = null;
				return;
			}

			// The set removes duplicates, so a table used by several where or select columns is
			// passed to the lookup only once.
			var usedtables = new HashSet<string>();
			AddUsedTables(usedtables, TabularReport.WhereColumns);
			AddUsedTables(usedtables, TabularReport.SelectColumns);

			try
			{
				// Tables related to the used ones through one-to-many relationships are asked for;
				// any exception from the lookup leaves the list null.
				EnabledTables = _ctx.DataEngine.GetRelatedTables(Connection, usedtables.ToArray(), TalmeVio.Data.Properties.Relationship.RelationshipCardinality.OneToMany);
			}
			catch
			{
				// incase improperly formed connection
				EnabledTables = null;
			}
		}

		/// <summary>
		/// Measures, calculated measures and KPI parts add no table name. Any column type not
		/// listed here throws, so a new column type must be handled both here and in MoveColumn.
		/// </summary>
		private static void AddUsedTables(HashSet<string> usedtables, ColumnCollection position)
		{
			foreach (var col in position)
			{
				if (col is TableColumn)
				{
					usedtables.Add(((TableColumn)col).TableName);
				}
				else if (col is LevelColumn)
				{
					usedtables.Add(((LevelColumn)col).TableName);
				}
				else if (col is HierarchyColumn)
				{
					usedtables.Add(((HierarchyColumn)col).TableName);
				}
				else if (col is Measure
					|| col is CalculatedMeasure
					|| col is KpiPart)
				{
					// do nothing
				}
				else if (col is ColumnAggregation)
				{
					usedtables.Add(((ColumnAggregation)col).TableName);
				}
				else
				{
					throw new NotImplementedException();
				}
			}
		}

		#endregion Tables
	}
}
