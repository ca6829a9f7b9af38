/*
 * Handles Vue front-end requests for a tabular report editor: hierarchy drill levels, column
 * aggregation, favourites, column renaming and member search. Several handlers deserialize a JSON
 * message naming table, column and caption, and find the target with Editor.ColumnSets.FindColumn.
 * The handlers that change the table call OnTableChanged and then return GetTabularDefinition, so
 * the client gets the refreshed definition. AddFavourite and RenameColumn return a JSON "ok"
 * string instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using Newtonsoft.Json;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {
        private string SetHierarchyDrillLevels(string json)
        {
            dynamic message = JsonConvert.DeserializeObject(json);
            var drillLevels = new List<HierarchyColumn.HierarchyLevel>();
            // Levels are resolved in the order of the message array. This happens before the
            // column lookup, so the lookups and the table refresh run even when no matching
            // hierarchy column exists.
            foreach (dynamic drillLevel in message.drillLevels)
            {
                drillLevels.Add(Editor.DataEngine.InitTableHierarchyColumnDrilledLevel(Editor.Connection, (string)message.table, (string)message.hierarchy, (string)drillLevel.levelName));
            }

            // A found column that is not a TableHierarchyViewModel is left unchanged, but the
            // table is still refreshed below.
            if (Editor.ColumnSets.FindColumn((string)message.table, (string)message.column, (string)message.caption) is TableHierarchyViewModel hierarchyColumn)
            {
                hierarchyColumn.DrillLevels = drillLevels;
                // message.sort is cast directly to MemberSortOrders, so the client is expected to
                // send the enum's numeric value.
                hierarchyColumn.HierarchyColumn.SortOrder = (MemberSortOrders)message.sort;
            }

            OnTableChanged();
            return GetTabularDefinition();
        }

        private string SetColumnAggregation(Dictionary<string, string> query, string json)
        {
            dynamic message = JsonConvert.DeserializeObject(json);
            if (Editor.ColumnSets.FindColumn((string)message.table, (string)message.column, (string)message.caption) is ColumnViewModel column)
            {
                // The value -1 clears the aggregation by passing null. Any other value goes to the
                // enum parser as the same string. short.Parse throws when the key is missing or
                // the value is not numeric.
                if (short.Parse(query["aggregation"]) == -1)
                {
                    Editor.SetColumnAggregation(column, null);
                }
                else
                {
                    Editor.SetColumnAggregation(column, Enum.ParseEnum<TabularAggregateTypes>(query["aggregation"]));
                }
            }

            OnTableChanged();
            return GetTabularDefinition();
        }

        private string GetFavourites()
        {
            // Only favourite names reach the client, as a JSON array of strings.
            return JsonConvert.SerializeObject(Editor.Favourites.Select(t => t.PublicationInfo.Name));
        }

        private string LoadFavourite(Dictionary<string, string> query)
        {
            var name = query["favourite"];

            Editor.LoadFavourite(name);

            OnTableChanged();
            return GetTabularDefinition();
        }

        private string AddFavourite()
        {
            Editor.AddFavourite();
            return JsonConvert.SerializeObject("ok");
        }

        private string RenameColumn(Dictionary<string, string> query, string json)
        {
            dynamic message = JsonConvert.DeserializeObject(json);
            if (Editor.ColumnSets.FindColumn((string)message.table, (string)message.column, (string)message.caption) is ColumnViewModel column)
            {
                var newCaption = query["name"];
                // The chained assignment gives the underlying column and its view model the same
                // caption. OnTableChanged is not called here, so no new definition is sent.
                column.Column.Caption = column.Caption = newCaption;
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string SearchColumnMembers(Dictionary<string, string> query)
        {
            string value = query["value"];
            var result = new List<object>();

            string table = query["table"];
            // The presence of a "column" key selects a flat column search. Otherwise the
            // "hierarchy" key is required.
            if (query.ContainsKey("column"))
            {
                IEnumerable<object> members =
                    dhl.DataEngine.SearchColumnMembers(Editor.Connection, table, query["column"], value,
                        SearchStringTypes.Contains, true);
                // Flat column members belong to no level, so the level number and level name are
                // passed as null.
                result.AddRange(members.Select(m => GetColumnMemberTreeNodeJson(m, null, null)));
            }
            else
            {
                string hierarchyName = query["hierarchy"];
                Editor.ColumnSets.FindHierarchy(table, hierarchyName);
                var members = dhl.DataEngine.SearchHierarchyMembers(Editor.Connection, table, hierarchyName, value,
                    SearchStringTypes.Contains, true);
                // Search results are grouped by level name. Each level's number is read from its
                // level record and parsed, so every node carries both the level number and the
                // level name.
                foreach (var kvp in members)
                {
                    var levelName = kvp.Key;
                    var levelNumber = int.Parse(dhl.DataEngine.GetTableHierarchyLevel(Editor.Connection, table, hierarchyName,
                        levelName)["XL3_TABLEHIERLVL_NUMBER"]);

                    foreach (var member in kvp.Value)
                    {
                        dynamic s = member;
                        result.Add(GetColumnMemberTreeNodeJson(s, levelNumber, levelName));
                    }
                }
            }

            return JsonConvert.SerializeObject(result);
        }
    }
}
