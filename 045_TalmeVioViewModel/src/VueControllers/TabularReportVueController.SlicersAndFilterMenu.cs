/*
 * Serves the report view's column menu by listing the slicers tied to a column, setting a column's
 * sort order and filter combination mode, and reading or changing the operator of one item in a
 * column's selection filter. A column is found by table, column and caption when the query has a
 * "column" key, and by table and hierarchy otherwise. Each handler returns a JSON string. The two
 * handlers that change state call OnTableChanged before they answer. GetSlicers does the slicer
 * matching for GetAvailableSlicers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {
        /// <summary>
        /// Both branches find a column view model and list matching slicers as id and caption pairs
        /// only when its column is a MemberColumn. If no column is found, or the column is not a
        /// member column, the result serializes as an empty JSON array.
        /// </summary>
        string GetAvailableSlicers(Dictionary<string, string> query)
        {
            var result = new List<Object>();

            string tableName = query["table"];
            if (query.ContainsKey("column"))
            {
                string columnName = query["column"];
                // The query's column is first resolved through the data engine. FindColumn then
                // matches on the XL3_ table name, column name and caption from that row, not on
                // the raw query values as GetFilterItemMenu does.
                var column = dhl.DataEngine.GetTableColumn(Editor.Connection, tableName, columnName);

                var c = Editor.ColumnSets.FindColumn(column["XL3_TABLE_NAME"], column["XL3_COLUMN_NAME"], column["XL3_COLUMN_CAPTION"]);

                if (c != null)
                {
                    if (c.Column is MemberColumn selectColumn)
                    {
                        var slicerList = GetSlicers(query, selectColumn);

                        var captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();

                        foreach (var slicer in slicerList)
                        {
                            result.Add(new
                            {
                                id = slicer.Guid,
                                caption = captionProvider.GetCaption(slicer)
                            });
                        }
                    }
                }
            }
            else
            {
                // Without a "column" key the query must carry "hierarchy", or the dictionary
                // indexer throws KeyNotFoundException.
                string hierarchy = query["hierarchy"];

                var c = Editor.ColumnSets.FindHierarchy(tableName, hierarchy);
                if (c != null)
                {
                    if (c.Column is MemberColumn selectColumn)
                    {
                        var slicerList = GetSlicers(query, selectColumn);

                        var captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();

                        foreach (var slicer in slicerList)
                        {
                            result.Add(new
                            {
                                id = slicer.Guid,
                                caption = captionProvider.GetCaption(slicer)
                            });
                        }
                    }
                }
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// A slicer matches only when it is tabular and its query is a TabularReport with at least
        /// one select column. That first select column must also be a MemberColumn whose table and
        /// column names equal the given column's. Because &amp;&amp; short-circuits, the Any()
        /// check keeps the [0] index from running on an empty select list.
        /// </summary>
        IEnumerable<DimensionSlicer> GetSlicers(Dictionary<string, string> query, MemberColumn column)
        {
            var workbook = _ctrl.GetWorkbook(query);
            var filter = new SlicerFilter(workbook);
            return filter.GetSlicers(slicer => slicer.DataSourceType == DataSourceTypes.Tabular
                && slicer.Query is TabularReport
                && ((TabularReport)slicer.Query).SelectColumns.Any()
                && ((TabularReport)slicer.Query).SelectColumns[0] is MemberColumn
                && ((MemberColumn)((TabularReport)slicer.Query).SelectColumns[0]).TableName == column.TableName
                && ((MemberColumn)((TabularReport)slicer.Query).SelectColumns[0]).ColumnName == column.ColumnName);
        }

        /// <summary>
        /// The JSON is expected to carry table, column, caption, sort and combinationmode. A
        /// combinationmode other than "and" or "or" leaves the combination type as it was.
        /// OnTableChanged runs even when no column matched, and the answer is the JSON string "ok"
        /// in quotes.
        /// </summary>
        string SetColumnProperties(string json)
        {
            dynamic d = JsonConvert.DeserializeObject(json);

            string tableName = d.table;
            string columnName = d.column;
            string columnCaption = d.caption;

            string newSort = d.sort;

            var c = Editor.ColumnSets.FindColumn(tableName, columnName, columnCaption);

            if (c != null)
            {
                if (c.Column is MemberColumn selectColumn)
                {
                    // The sort order is applied before the combination type, and only to member
                    // columns.
                    selectColumn.SortOrder= Enum.ParseEnum<MemberSortOrders>(newSort);

                    if (d.combinationmode== "and")
                    {
                        Editor.SetComboType<AndFilterItem>(selectColumn);
                    }
                    if (d.combinationmode == "or")
                    {
                        Editor.SetComboType<OrFilterItem>(selectColumn);
                    }
                }
            }

            OnTableChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Builds the operator menu for the filter item at position "index" in the column's
        /// selection filter collection. Each entry carries its name, value, value type name and
        /// whether it is the item's current setting. The method throws when the column cannot be
        /// found.
        /// </summary>
        string GetFilterItemMenu(Dictionary<string, string> query)
        {
            ColumnViewModel columnViewModel;

            if (query.ContainsKey("column"))
            {
                string tableName = query["table"];
                string columnName = query["column"];
                string columnCaption = query["caption"];
                columnViewModel = Editor.ColumnSets.FindColumn(tableName, columnName, columnCaption);
            }
            else
            {
                string tableName = query["table"];
                string hierarchy = query["hierarchy"];
                columnViewModel = Editor.ColumnSets.FindHierarchy(tableName, hierarchy);
            }

            if (columnViewModel != null)
            {
                var column = columnViewModel.Column;

                var collection = Editor.GetSelectionFilterCollection(column);

                // Int32.Parse throws FormatException when "index" is not a whole number.
                int index = Int32.Parse(query["index"]);

                var item = collection.Items[index];

                var operList = Editor.GetFilterItemMenu(item);

                var result = new List<Object>();

                foreach(var kv in operList)
                {
                    // An entry is current only when the item implements the interface that matches
                    // the entry's enum type and holds that same value. For example, an
                    // IComparisonFilterItem whose Operator equals the entry's ComparisonOperators
                    // value is marked true. A SearchStringTypes entry on an item without
                    // IStringFilterItem stays false.
                    bool current = false;

                    if (kv.Value is ComparisonOperators)
                    {
                        if (item is IComparisonFilterItem fi)
                        {
                            current = fi.Operator == (ComparisonOperators)kv.Value;
                        }
                    }
                    if (kv.Value is SearchStringTypes)
                    {
                        if (item is IStringFilterItem fi)
                        {
                            current = fi.SearchType == (SearchStringTypes)kv.Value;
                        }
                    }

                    if (kv.Value is LogicalTypes)
                    {
                        if (item is IArrayFilterItem fi)
                        {
                            current = fi.Combinator == (LogicalTypes)kv.Value;
                        }
                    }

                    // typeName is the full type name, such as "TalmeVio.ComparisonOperators",
                    // which SetFilterItemOperator switches on. A null value gives a null typeName.
                    result.Add(new { name= kv.Key, value=kv.Value, typeName= kv.Value?.GetType().ToString(), current=current });
                }

                return JsonConvert.SerializeObject(result);
            }

            // Reached only when neither lookup found a column view model.
            throw new Exception("Column not found");
        }

        string SetFilterItemOperator(Dictionary<string, string> query)
        {
            ColumnViewModel columnViewModel;

            if (query.ContainsKey("column"))
            {
                var tableName = query["table"];
                var columnName = query["column"];
                var columnCaption = query["caption"];
                columnViewModel = Editor.ColumnSets.FindColumn(tableName, columnName, columnCaption);
            }
            else
            {
                var tableName = query["table"];
                var hierarchy = query["hierarchy"];
                columnViewModel = Editor.ColumnSets.FindHierarchy(tableName, hierarchy);
            }

            if (columnViewModel != null)
            {
                var column = columnViewModel.Column;

                var collection = Editor.GetSelectionFilterCollection(column);
                int indexInCollection = Int32.Parse(query["index"]);

                var item = collection.Items[indexInCollection];

                // The type is expected to be the typeName that GetFilterItemMenu sent. An
                // unmatched type changes nothing, but OnTableChanged still runs and the selected
                // member JSON is still returned.
                switch (query["type"])
                {
                    case "TalmeVio.ComparisonOperators":
                        Editor.SetFilterItemOperator(item, Enum.ParseEnum<ComparisonOperators>(query["value"]));
                        break;
                    case "TalmeVio.SearchStringTypes":
                        Editor.SetFilterItemOperator(item, Enum.ParseEnum<SearchStringTypes>(query["value"]));
                        break;
                    case "TalmeVio.LogicalTypes":
                        Editor.SetFilterItemOperator(item, Enum.ParseEnum<LogicalTypes>(query["value"]));
                        break;
                }

                // Runs after the operator change so the table reflects the new filter before the
                // response is built.
                OnTableChanged();

                // The response describes the same filter item after its change, built by
                // GetSelectedMemberJson from the query and the column.
                return JsonConvert.SerializeObject(GetSelectedMemberJson(query, columnViewModel.Column, item));
            }

            // Reached only when neither lookup found a column view model.
            throw new Exception("Column not found");
        }


    }
}
