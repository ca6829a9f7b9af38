/*
 * Represents one table of a tabular model as a tree node. Its children are built on demand from
 * DataEngine queries for columns, measures, hierarchies and KPIs, each wrapped in a column-based
 * view model, then grouped into nested display-folder nodes and sorted with folders first. The
 * table also tracks which of its direct children is selected, re-subscribing to item changes
 * whenever its Children collection is replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.Tabular
{
    public class TableViewModel
        : ListItemWithChildrenViewModelBase
    {
        public Connection Connection { get; private set; }

        public string TableName { get; private set; }

        public IEnumerable<ColumnViewModel> Nodes { get; private set; }

        /// <summary>
        /// The props dictionary must contain the table name and caption keys; a missing key throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        public TableViewModel(ApplicationContext ctx, Connection conn, Dictionary<string, string> props)
            : base(ctx, props["XL3_TABLE_NAME"], props["XL3_TABLE_CAPTION"])
        {
            this.Connection = conn;
            this.TableName = props["XL3_TABLE_NAME"];

            // Listening to its own PropertyChanged lets the table hook the item events of a
            // replacement Children collection, not just the first one.
            this.PropertyChanged += TableViewModel_PropertyChanged;
            this.Children.ItemPropertyChanged += Children_ItemPropertyChanged;
        }

        public TableViewModel(ApplicationContext ctx, Connection conn, string tableName)
            : base(ctx, tableName)
        {
            this.Connection = conn;
            this.TableName = tableName;
            // This overload fetches the caption with a separate DataEngine lookup by table name.
            this.Caption = DataEngine.GetTableProp(Connection, tableName, "XL3_TABLE_CAPTION");

            this.PropertyChanged += TableViewModel_PropertyChanged;
            this.Children.ItemPropertyChanged += Children_ItemPropertyChanged;
        }

        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            return GetChildren(true, true, true);
        }

        internal IEnumerable<ListItemViewModelBase> GetChildren(bool showMeasures, bool showHierarchies, bool showKPIs)
        {
            List<ColumnViewModel> nodes = DataEngine.GetTableColumns(this.Connection, this.Name, false)
                .Select(c =>
                {
                    var col = DataEngine.InitTableColumn(this.Connection, c["XL3_TABLE_NAME"], c["XL3_COLUMN_NAME"]);

                    var daxName = c["XL3_TABLE_AND_COLUMN_QUERY_NAME"];

                    return new ColumnViewModel(this._ctx, col) { DaxName = daxName };
                })
                .ToList();

            if (showMeasures)
                nodes.AddRange(DataEngine.GetTableMeasures(this.Connection, this.Name, false).Select((c, i) =>
                {
                    // The measure row must initialise to a MeasureColumn; otherwise the as cast
                    // yields null and the next line throws.
                    var measureCol = DataEngine.InitTableColumn(this.Connection, c["XL3_TABLE_NAME"], c["XL3_COLUMN_NAME"]) as Data.TabularDefinition.MeasureColumn;

                    measureCol.DisplayFolder = c["XL3_COLUMN_DISPLAYFOLDER"];

                    var  daxName = c["XL3_TABLE_AND_COLUMN_QUERY_NAME"];

                    // Index is the measure's position in this query, which keeps measures in query
                    // order when alphabetical sorting is off.
                    return new MeasureColumnViewModel(this.Context, measureCol, this.Connection, c["XL3_COLUMN_CAPTION"]) { Index = i, DaxName = daxName };
                }));

            if (showHierarchies)
            {
                var hierarchies = DataEngine.GetTableHierarchies(this.Connection, this.Name);

                nodes.AddRange(hierarchies.Select(c =>
                {
                    var hierCol = DataEngine.InitTableHierarchyColumn(this.Connection, this.Name, c["XL3_TABLEHIER_NAME"]);

                    hierCol.DisplayFolder = c["XL3_TABLEHIER_DISPLAYFOLDER"];

                    var daxName = c["XL3_TABLEHIER_TABLEANDHIERNAME"];

                    // The hierarchy index comes from the row and must parse as an integer, or
                    // Int32.Parse throws.
                    return new TableHierarchyViewModel(this.Context, hierCol, this.Connection) { Index = Int32.Parse(c["XL3_TABLEHIER_INDEX"]), DaxName = daxName };
                }));
            }

            if (showKPIs)
            {
                var kpis = DataEngine.GetTableKpis(this.Connection, this.Name, false);

                // KPIs are indexed by their position in the KPI query, starting again at zero.
                nodes.AddRange(DataEngine.GetTableKpis(this.Connection, this.Name, false).Select((c, i) =>
                {
                    var col = DataEngine.InitTableKpiPart(this.Connection, this.Name, c["XL3_COLUMN_NAME"]);

                    col.DisplayFolder = c["XL3_COLUMN_DISPLAYFOLDER"];

                    var daxName = c["XL3_TABLE_AND_COLUMN_QUERY_NAME"];

                    return new TableKPIViewModel(this.Context, col, this.Connection) { Index = i, DaxName = daxName };
                }));
            }

            return GetNodesWithDisplayFolders(nodes);
        }

        private List<ListItemViewModelBase> GetNodesWithDisplayFolders(List<ColumnViewModel> nodes)
        {
            var result = new List<ListItemViewModelBase>();
            foreach (var node in nodes)
            {
                if (node == null || node.DisplayFolder.IsNullOrEmpty())
                {
                    result.Add(node);
                    continue;
                }

                // Example: a folder of "Sales\Totals" splits into Sales and Totals, and the node
                // lands in a Totals folder nested under a Sales folder, each created if not
                // already present.
                var displayFolders = node.DisplayFolder.Split('\\');

                var folderNode = GetDisplayFolder(result, displayFolders);

                folderNode.Children.Add(node);
            }

            var sortByAlpha = _ctx.Settings.SortDimensionsAlphabetically;
            // Only the top level is sorted here; items inside folders stay in insertion order.
            result.Sort((item1, item2) => SortNodes(item1, item2, sortByAlpha));

            return result;
        }

        /// <summary>
        /// Reuses the folder named after the first segment at this level, or creates and adds it,
        /// then descends with the remaining segments and returns the deepest folder. Split always
        /// yields at least one segment, so path[0] exists on the first call.
        /// </summary>
        private TabularDisplayFolderViewModel GetDisplayFolder(IList<ListItemViewModelBase> collection, string[] path)
        {
            var name = path[0];

            var node = collection.OfType<TabularDisplayFolderViewModel>()
                .FirstOrDefault(c => c.Name == name);
            if (node == null)
            {
                node = new TabularDisplayFolderViewModel(_ctx, name, TableName);
                collection.Add(node);
            }

            path = path.Skip(1).ToArray();

            if (path.Length == 0)
                return node;

            return GetDisplayFolder(node.Children, path);
        }

        private int SortNodes(ListItemViewModelBase item1, ListItemViewModelBase item2, bool sortByAlpha)
        {
            var isDisplayFolder1 = item1.GetType() == typeof(TabularDisplayFolderViewModel);
            var isDisplayFolder2 = item2.GetType() == typeof(TabularDisplayFolderViewModel);

            // Folders come before other items: a folder compared with a column returns -1.
            if ((isDisplayFolder1 && !isDisplayFolder2) ||
                (!isDisplayFolder1 && isDisplayFolder2))
                return isDisplayFolder1 ? -1 : 1;

            // With alphabetical sorting off, two columns compare by Index; since each kind numbers
            // from its own query, a measure and a KPI can share an Index. Pairs of folders fall
            // through to the caption comparison.
            if (!sortByAlpha)
            {
                if (item1 is ColumnViewModel node1 && item2 is ColumnViewModel node2)
                    return node1.Index.CompareTo(node2.Index);
            }

            return string.Compare(item1.Caption, item2.Caption, StringComparison.CurrentCultureIgnoreCase);
        }

        private void TableViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ListItemWithChildrenViewModelBase.Children))
                this.Children.ItemPropertyChanged += Children_ItemPropertyChanged;
        }

        private void Children_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only direct children are searched, so a column inside a display folder is not picked
            // up here, and a selected folder gives null through the as cast.
            if (e.PropertyName == nameof(ListItemViewModelBase.IsSelected))
                this.SelectedColumn = Children.FirstOrDefault(c => c.IsSelected) as ColumnViewModel;
        }

        #region SelectedColumn

        private ColumnViewModel _selectedColumn;

        public ColumnViewModel SelectedColumn
        {
            get { return _selectedColumn; }
            set
            {
                if (value == SelectedColumn) return;
                _selectedColumn = value;
                OnPropertyChanged(nameof(SelectedColumn));
            }
        }

        #endregion  // SelectedColumn
    }
}
