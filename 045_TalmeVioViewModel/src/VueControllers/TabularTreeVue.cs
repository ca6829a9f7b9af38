namespace TalmeVio.ViewModel.VueControllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using TalmeVio.Data;
    using TalmeVio.Data.TabularDefinition;
    using TalmeVio.View;
    using TalmeVio.Resources;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.ViewModel.Tabular;
    using TalmeVio.Controller;

    /// <summary>
    /// Static class that controls the display on the Tabular tree widget for users of Vue Db code.
    /// </summary>
    public static class TabularTreeVue
    {
        /// <summary>
        /// Get the children of the node at the supplied path.
        /// If the path is empty or null, return the table nodes.
        /// Either parameter could be, null/empty, or not the expected format.
        /// The output must agree with the corresponding schema.
        /// </summary>
        /// <param name="conn">Connection to use to fetch data.</param>
        /// <param name="tables">Collection of tables to use as the basis for nodes.</param>
        /// <param name="parent">The name of the node whose children are needed. Use an empty string for root node children.</param>
        /// <param name="isTableEnabled">Func to look up if a table name is enabled.</param>
        public static IEnumerable<object> GetNodes(Connection conn, ObservableCollectionEx<TableViewModel> tables, string parent, Func<string, bool> isTableEnabled)
        {
            if (!String.IsNullOrEmpty(parent))
            {
                var ele = tables.FirstOrDefault(t => t.TableName == parent);
                if (ele != null)
                {
                    // Children must be loaded before they are read, because a table's children may
                    // not be loaded until it is first expanded.
                    ele.LoadChildren();
                    return ele.Children.Select(node => GetNode(conn, node, isTableEnabled));
                }
            }
            // get the list of tables
            else
            {
                // The tables are mapped lazily, so enabled states and data types are read only
                // when the result is enumerated.
                return tables.Select(table => GetNode(conn, table, isTableEnabled));
            }
            // A parent that names no table yields null, not an empty sequence.
            return null;
        }

        /// <summary>
        /// Accumulator for duplicated code.
        /// </summary>
        /// <param name="conn">Connection to use to fetch data.</param>
        /// <param name="node">Node view model to query.</param>
        /// <param name="isTableEnabled">Func to look up if a table name is enabled.</param>
        public static object GetNode(Connection conn, ListItemViewModelBase node, Func<string, bool> isTableEnabled)
        {
            // try to cast to a TableViewModel and add as table node
            if (node is TableViewModel table)
            {
                var enabled = isTableEnabled(table.TableName);
                return new
                {
                    id = table.TableName,
                    text = table.Caption,
                    icon = OlapObjectImageType.Table.ToString(),
                    children = table.ChildrenLoaded ? table.Children?.Select(child => GetNode(conn, child, isTableEnabled)) : null,
                    state = enabled,
                    table = table.TableName
                };
            }
            // try to cast to a TableHierarchyViewModel and add as hierarchy node
            else if (node is TableHierarchyViewModel hier)
            {
                return GetHierarchyJson(hier);
            }
            // try to cast to a ColumnViewModel and add as column/measure node
            else if (node is ColumnViewModel col)
            {
                var enabled = isTableEnabled(col.TableName);
                return GetColumnJson(conn, col, enabled);
            }
            // try to cast to a TabularDisplayFolderViewModel and add as displayfolder node
            else if (node is TabularDisplayFolderViewModel df)
            {
                bool enabled = isTableEnabled(df.TableName);
                return GetDisplayFolderJson(conn, df, enabled);
            }

            // Node types not handled above give null, which stays in the sequence as a null entry.
            return null;
        }

        /// <summary>
        /// Build up the hierarchy model, and return.
        /// </summary>
        /// <param name="hier">Model of the hierarchy.</param>
        public static object GetHierarchyJson(TableHierarchyViewModel hier)
        {
            return new
            {
                id = hier.TableName,
                hid = hier.HierarchyName,
                text = hier.Caption,
                icon = hier.ImageType.ToString(),
                sort = ((MemberColumn)hier.HierarchyColumn).SortOrder,
                hchildren = hier.Levels.Select(lvl => GetHierarchyLevelJson(hier, lvl)),
                dchildren = hier.DrillLevels.Select(lvl => GetHierarchyLevelJson(hier, lvl)),
                state = true,
                dax = hier.DaxName
            };
        }

        /// <summary>
        /// Build up the hierarchy level model, and return.
        /// </summary>
        /// <param name="vm">Model of the hierarchy</param>
        /// <param name="lvl">Model of the level</param>
        private static object GetHierarchyLevelJson(TableHierarchyViewModel vm, HierarchyColumn.HierarchyLevel lvl)
        {
            var levelName = ((LevelColumn)lvl.Column).LevelName;
            // Each level makes its own call to the data engine, and this happens again each time
            // the hchildren or dchildren sequences are enumerated.
            var columns = vm.Context.DataEngine.GetTableHierarchyLevel(vm.Connection, vm.TableName, vm.HierarchyName, levelName)["XL3_TABLEHIERLVL_TABLEHIERANDLEVELNAME"];
            return new
            {
                id = lvl.Column.TableName,
                lvlid = lvl.Column.ColumnName,
                lvlname = levelName,
                text = lvl.Column.Caption,
                lvlnum = ((LevelColumn)lvl.Column).LevelNumber,
                icon = "Level" + (((LevelColumn)lvl.Column).LevelNumber + 1).ToString(),
                state = true,
                isLevel = true,
                dax = columns
            };
        }

        /// <summary>
        /// Build up the column/measure model, and return.
        /// </summary>
        /// <param name="conn">Connection to use to fetch data.</param>
        /// <param name="col">Model of the column/measure, or a TableHierarchyViewModel, TableKPIViewModel or CalculatedMeasure.</param>
        public static object GetColumnJson(Connection conn, ColumnViewModel col, bool enabled = true)
        {
            var icon = col.ImageType;
            string aggregate = null;
            string andOr = null;
            // The data type is looked up for every column kind, including those whose later branch
            // replaces the result with a hierarchy node.
            string dataType = GetColumnDataType(col.Context.DataEngine, conn, col.Column).ToString();
            int? sortOrder = null;
            List<object> kpiParts = null;
            bool dragdrop = true;
            object dax = null; // null returns an empty set in the json object.

            // Branch order matters: a column whose Column is a ColumnAggregation gets only an
            // aggregate, with no sort order, filter or KPI parts, even if it is also a hierarchy
            // or KPI view model.
            if (col.Column is ColumnAggregation agg)
            {
                aggregate = agg.Aggregate.ToString();
            }
            else if (col is TableHierarchyViewModel hier)
            {
                // A TableHierarchyViewModel is a ColumnViewModel, so it is routed here to the
                // hierarchy shape instead of the column shape; this check must stay ahead of the
                // MemberColumn branch below, in case a hierarchy's Column is a member column.
                return GetHierarchyJson(hier);
            }
            else if (col.Column is MemberColumn m)
            {
                sortOrder = (int)m.SortOrder;
                CombinationFilterItem filter = TableController.GetSelectionFilterCollection(col.Column);
                if (filter is AndFilterItem)
                    andOr = "and";
                else if (filter is OrFilterItem)
                    andOr = "or";
                // Only member columns take their drag state from the table's enabled flag; every
                // other kind stays draggable even when its table is disabled.
                dragdrop = enabled;
            }
            else if (col is TableKPIViewModel kViewModel)
            {
                kpiParts = new List<object>();
                foreach (KpiPart kPart in kViewModel.Parts)
                {
                    // A part outside the four known kinds keeps the empty resource name.
                    string kPartResource = "";
                    switch (kPart.Part)
                    {
                        case KpiParts.Goal: kPartResource = "KpiPartGoal"; break;
                        case KpiParts.Status: kPartResource = "KpiPartStatus"; break;
                        case KpiParts.Trend: kPartResource = "KpiPartTrend"; break;
                        case KpiParts.Value: kPartResource = "KpiPartValue"; break;
                    }
                    kpiParts.Add(
                        new
                        {
                            tid = kPart.TableName,
                            id = kPart.ColumnName,
                            text = TextResources.GetString(kPartResource),
                            icon = icon.ToString(),
                            state = true,
                            table = kPart.TableName
                        });
                }
            }
            else if (col.Column is CalculatedMeasure calc)
            {
                // Calculated measures always use the DAX measure icon in place of the view model's
                // own icon.
                icon = OlapObjectImageType.TabularDAXMeasure;
                dax = VueController.GetRangeVariableJson(calc.Dax, true);
            }
            
            return new
            {
                id = col.TableName,
                cid = col.ColumnName,
                text = col.Caption,
                icon = icon.ToString(),
                dataType = dataType,
                aggregate = aggregate,
                sort = sortOrder,
                filter = andOr,
                kpipart = kpiParts,
                state = dragdrop,
                dax = dax,
                table = col.TableName + (col.DisplayFolder != null ? "_" + col.DisplayFolder : ""),
                leaf = kpiParts == null || kpiParts?.Count == 0, // Only KPIs with parts have children in the tree.
                edax = col.DaxName
            };
        }

        /// <summary>
        /// Build up the display folder model, and return.
        /// </summary>
        /// <param name="conn">Connection to use to fetch data.</param>
        /// <param name="df">Model of the display folder.</param>
        public static object GetDisplayFolderJson(Connection conn, TabularDisplayFolderViewModel df, bool isTableEnabled)
        {
            // Matches the "table" value written on columns, table name plus "_" plus folder, which
            // links each column to its folder node; a table "Sales" with folder "Totals" gives
            // "Sales_Totals".
            string id = df.TableName + "_" + df.Name;
            string text = df.Caption;
            string icon = OlapObjectImageType.TabularDisplayFolder.ToString();
            // The table's enabled flag is captured once and handed to every child as a constant
            // lookup, so nested folders and columns all inherit this folder's table state,
            // whatever table name they carry.
            IEnumerable<object> children = df.Children?.Select(child => GetNode(conn, child, _ => isTableEnabled));
            return new
            {
                id = id,
                text = text,
                icon = icon,
                children = children,
                state = true
            };
        }
        
        /// <summary>
        /// Get the DataType value from a column.
        /// </summary>
        /// <param name="de">Data Engine that is in use.</param>
        /// <param name="conn">Connection that is in use.</param>
        /// <param name="col">Model of the column/hierarchy to return the DataType of.</param>
        private static Data.DataTypes GetColumnDataType(DataEngine de, Connection conn, Column col)
        {
            // Hierarchies do not have a specific datatype. It may be meaningless because different levels of the
            // hierarchy can have different types of columns. Therefore return a valid but unused value.
            if (col is HierarchyColumn)
                return Data.DataTypes.String;

            string typeString = de.GetTableColumnProp(conn, col.TableName, col.ColumnName, "XL3_COLUMN_DATATYPE");
            return Data.Properties.Column.GetDataType(typeString);
        }
    }
}
