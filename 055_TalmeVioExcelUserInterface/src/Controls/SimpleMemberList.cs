/*
 * Lists the members of one hierarchy, or all measures, in a single-column list view with search,
 * filter and drag support. SetContext stores the workbook set, connection and hierarchy and calls
 * PopulateList, which keeps every loaded item in _fullItemList. Filtering and unfiltering rebuild
 * the visible items from that array, so both do nothing until it is filled. Typing in the search
 * box selects the first visible match, while Return or the Search button filter the list. Dragging
 * the selection packs it as OlapTreeNode objects built by GetSelectedNodes, which relies on the
 * stored context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using System.Globalization;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class SimpleMemberList : UserControl
    {
        private WorkbookSet _workbookSet;
        private Connection _connection;
        private Dimension _hierarchy;
        /// <summary>
        /// Held separately so the setter can run before the list view exists. The constructor
        /// copies it across after InitializeComponent.
        /// </summary>
        private bool _multiSelect = true;
        /// <summary>
        /// Holds every item loaded by PopulateList; the list view shows either all of them or a
        /// filtered subset. It is null until a context is set, and again after Clear.
        /// </summary>
        private ListViewItem[] _fullItemList;

        private ListView _membersListView;
        private TextBox _searchText;
        private Button _searchButton;
        private ColumnHeader _captionColumn;
        private Button _clearButton;
        private IContainer components = null;

        public SimpleMemberList()
        {
            InitializeComponent();

            _membersListView.MultiSelect = MultiSelect;
            // Sizes the single column to the control width at construction. Later resizes are
            // followed by _membersListView_ClientSizeChanged.
            _membersListView.Columns[0].Width = this.Width;
            _membersListView.SmallImageList = OlapTreeView.ImageList;
        }

        public void SetContext(WorkbookSet workbookSet, Connection connection, Dimension hierarchy)
        {
            // If any argument is null, the control is reset to empty and nothing is loaded.
            if (workbookSet == null || connection == null || hierarchy == null)
            {
                Clear();
            }
            else
            {
                _workbookSet = workbookSet;
                _connection = connection;
                _hierarchy = hierarchy;

                PopulateList();
            }
        }

        private void PopulateList()
        {
            _membersListView.Items.Clear();

            // Measures are loaded as one flat list captioned by MEASURE_CAPTION. Other hierarchies
            // are loaded level by level and captioned by MEMBER_CAPTION.
            if(_hierarchy.DimensionType == DimensionTypes.Measures)
            {
                _fullItemList = _workbookSet.DataEngine.GetMeasures(_connection).Select((memInfo) => new MemberListViewItem(memInfo, memInfo["MEASURE_CAPTION"])).ToArray();
                _membersListView.Items.AddRange(_fullItemList);
            }
            else
            {
                // Loading starts at level 1 when level 0 reports a LEVEL_TYPE of 1, and at level 0
                // otherwise. int.Parse throws if that property is not an integer.
                int iLevelStart = int.Parse(_workbookSet.DataEngine.GetLevelProp(_connection, _hierarchy.UniqueName, 0, "LEVEL_TYPE"), CultureInfo.InvariantCulture) == 1 ? 1 : 0;
                int iLevelCount = 0;

                // If XL3_LEVEL_COUNT does not parse, no items are added. The loop bound is
                // inclusive: a start of 1 and a count of 3 reads levels 1, 2 and 3.
                if (int.TryParse(_workbookSet.DataEngine.GetHierProp(_connection, _hierarchy.UniqueName, "XL3_LEVEL_COUNT"), out iLevelCount))
                {
                    List<ListViewItem> itemList = new List<ListViewItem>();

                    for (int levelNo = iLevelStart; levelNo <= iLevelCount; levelNo++)
                    {
                        itemList.AddRange(_workbookSet.DataEngine.GetLevelMembers(_connection, _hierarchy.UniqueName, levelNo).Select((memInfo) => new MemberListViewItem(memInfo, memInfo["MEMBER_CAPTION"])));
                    }

                    _fullItemList = itemList.ToArray();
                    _membersListView.Items.AddRange(_fullItemList);
                }
            }
        }

        /// <summary>
        /// Drops the context and the stored items, so filter actions do nothing until SetContext is
        /// called again.
        /// </summary>
        public void Clear()
        {
            _workbookSet = null;
            _connection = null;
            _hierarchy = null;
            _fullItemList = null;

            _membersListView.Items.Clear();
        }

        public void ClearSelection()
        {
            _membersListView.SelectedItems.Clear();
        }

        /// <summary>
        /// Each item keeps the raw property dictionary of its member or measure, so
        /// GetSelectedNodes can build tree nodes from it. The caption becomes the item text that
        /// searches match against.
        /// </summary>
        class MemberListViewItem : ListViewItem
        {
            public string Caption { get; private set; }
            public Dictionary<string, string> MemberInfo { get; private set; }

            public MemberListViewItem(Dictionary<string, string> memInfo, string caption) 
                : base(caption)
            {
                this.Name = "Caption";
                Caption = caption;
                MemberInfo = memInfo;

                ImageKey = OlapTreeView.GetImageKeyForImageType(OlapObjectImageType.Member);
            }
        }

        /// <summary>
        /// Keeps the single column as wide as the visible client area, so captions use the full
        /// width.
        /// </summary>
        private void _membersListView_ClientSizeChanged(object sender, EventArgs e)
        {
            if (_membersListView.Columns.Count > 0)
            {
                _membersListView.Columns[0].Width = _membersListView.ClientSize.Width;
            }
        }

        /// <summary>
        /// Re-raises the list view's double click as this control's own DoubleClick event.
        /// </summary>
        private void _membersListView_DoubleClick(object sender, EventArgs e)
        {
            this.OnDoubleClick(e);
        }

        [DefaultValue(true)]
        public bool MultiSelect
        {
            get
            {
                return _multiSelect;
            }
            set
            {
                _multiSelect = value;

                if (_membersListView != null)
                {
                    _membersListView.MultiSelect = value;
                }
            }
        }

        private void _membersListView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            DataObject data = new DataObject(GetSelectedNodes());
            this.DoDragDrop(data, DragDropEffects.All);
        }

        /// <summary>
        /// Builds a MeasureNode for each selected item when the hierarchy is Measures, and a
        /// MemberNode otherwise. Each item's stored dictionary is cast to the matching metadata
        /// type. Returns an empty array when nothing is selected.
        /// </summary>
        internal OlapTreeNode[] GetSelectedNodes()
        {
            OlapTreeNode[] nodes = new OlapTreeNode[0];

            var selectedListViewItems = _membersListView.SelectedItems.OfType<MemberListViewItem>();

            if(selectedListViewItems.Any())
            {
                if(_hierarchy.DimensionType == DimensionTypes.Measures)
                {
                    nodes = selectedListViewItems.Select((mlvi) => new OlapTreeNode(new MeasureNode(_workbookSet.DataEngine, _connection, (MeasureMetadata)mlvi.MemberInfo, new OlapNodeOptions(TextResources.LangID)))).ToArray();
                }
                else
                {
                    nodes = selectedListViewItems.Select((mlvi) => new OlapTreeNode(new MemberNode(_workbookSet.DataEngine, _connection, (MemberMetadata)mlvi.MemberInfo, new OlapNodeOptions(TextResources.LangID), null))).ToArray();
                }
            }

            return nodes;
        }

        /// <summary>
        /// A single selected item that still matches is left selected, so typing more characters
        /// does not jump away from it. Otherwise the selection moves to the first visible match.
        /// </summary>
        private void _searchText_TextChanged(object sender, EventArgs e)
        {
            //first check current selection
            if (_membersListView.SelectedItems.Count == 1 && ListViewItemMatches(_membersListView.SelectedItems[0], _searchText.Text))
            {
                //current selection is a match so leave it
            }
            else
            {
                //otherwise search for near match
                SelectFirstSearchMatch(_searchText.Text);
            }
        }

        /// <summary>
        /// On Return, the list is filtered, and SuppressKeyPress keeps the key from reaching the
        /// text box.
        /// </summary>
        private void _searchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                e.SuppressKeyPress = true;
                FilterList(_searchText.Text);
            }
        }

        /// <summary>
        /// Scans only the items currently in the list view, so after filtering it cannot select
        /// hidden ones. On the first match it clears other selections, selects that item, scrolls
        /// it into view and stops.
        /// </summary>
        private void SelectFirstSearchMatch(string searchText)
        {
            foreach (var item in _membersListView.Items)
            {
                if (ListViewItemMatches(item as ListViewItem, searchText))
                {
                    _membersListView.SelectedItems.Clear();
                    (item as ListViewItem).Selected = true;
                    _membersListView.EnsureVisible((item as ListViewItem).Index);
                    break;
                }
            }
        }

        private void FilterList(object sender, EventArgs e)
        {
            FilterList(_searchText.Text);
        }

        /// <summary>
        /// Replaces the visible items with those from _fullItemList whose text matches, keeping
        /// their original order.
        /// </summary>
        private void FilterList(string filterText)
        {
            if(_fullItemList == null)
            {
                return;
            }

            _membersListView.Items.Clear();
            _membersListView.Items.AddRange(_fullItemList.Where(lvi => ListViewItemMatches(lvi, filterText)).ToArray());
        }

        private void RemoveListFilter(object sender, EventArgs e)
        {
            RemoveListFilter();
        }

        /// <summary>
        /// Restores every loaded item, undoing any filter.
        /// </summary>
        private void RemoveListFilter()
        {
            if (_fullItemList == null)
            {
                return;
            }

            _membersListView.Items.Clear();
            _membersListView.Items.AddRange(_fullItemList);
        }

        /// <summary>
        /// Wraps the text in * wildcards so it matches anywhere in the caption. For example, "ari"
        /// becomes "*ari*", which matches "Paris".
        /// </summary>
        private bool ListViewItemMatches(ListViewItem item, string text)
        {
            return WildcardHelper.IsMatch(item.Text, "*" + text + "*", true);
        }

        /// <summary>
        /// Detaches the image list taken from OlapTreeView.ImageList in the constructor before the
        /// components are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_membersListView != null)
            {
                _membersListView.SmallImageList = null;
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the search box and two buttons along the top, with the list view below. Wires the
        /// handlers above: Search calls FilterList and the clear button calls RemoveListFilter.
        /// </summary>
        private void InitializeComponent()
        {
            this._membersListView = new System.Windows.Forms.ListView();
            this._captionColumn = new System.Windows.Forms.ColumnHeader();
            this._searchText = new System.Windows.Forms.TextBox();
            this._searchButton = new System.Windows.Forms.Button();
            this._clearButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _membersListView
            // 
            this._membersListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._membersListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._captionColumn});
            this._membersListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this._membersListView.HideSelection = false;
            this._membersListView.Location = new System.Drawing.Point(0, 28);
            this._membersListView.Name = "_membersListView";
            this._membersListView.Size = new System.Drawing.Size(334, 325);
            this._membersListView.TabIndex = 0;
            this._membersListView.UseCompatibleStateImageBehavior = false;
            this._membersListView.View = System.Windows.Forms.View.Details;
            this._membersListView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._membersListView_ItemDrag);
            this._membersListView.ClientSizeChanged += new System.EventHandler(this._membersListView_ClientSizeChanged);
            this._membersListView.DoubleClick += new System.EventHandler(this._membersListView_DoubleClick);
            // 
            // _captionColumn
            // 
            this._captionColumn.Text = "Caption";
            // 
            // _searchText
            // 
            this._searchText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._searchText.Location = new System.Drawing.Point(0, 2);
            this._searchText.Name = "_searchText";
            this._searchText.Size = new System.Drawing.Size(208, 20);
            this._searchText.TabIndex = 1;
            this._searchText.TextChanged += new System.EventHandler(this._searchText_TextChanged);
            this._searchText.KeyDown += new System.Windows.Forms.KeyEventHandler(this._searchText_KeyDown);
            // 
            // _searchButton
            // 
            this._searchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._searchButton.Location = new System.Drawing.Point(210, 0);
            this._searchButton.Name = "_searchButton";
            this._searchButton.Size = new System.Drawing.Size(61, 23);
            this._searchButton.TabIndex = 2;
            this._searchButton.Text = "Search";
            this._searchButton.UseVisualStyleBackColor = true;
            this._searchButton.Click += new System.EventHandler(this.FilterList);
            // 
            // _clearButton
            // 
            this._clearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._clearButton.Location = new System.Drawing.Point(273, 0);
            this._clearButton.Name = "_clearButton";
            this._clearButton.Size = new System.Drawing.Size(61, 23);
            this._clearButton.TabIndex = 2;
            this._clearButton.Text = "tabularClearButton";
            this._clearButton.UseVisualStyleBackColor = true;
            this._clearButton.Click += new System.EventHandler(this.RemoveListFilter);
            // 
            // SimpleMemberList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._clearButton);
            this.Controls.Add(this._searchButton);
            this.Controls.Add(this._searchText);
            this.Controls.Add(this._membersListView);
            this.Name = "SimpleMemberList";
            this.Size = new System.Drawing.Size(334, 353);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
