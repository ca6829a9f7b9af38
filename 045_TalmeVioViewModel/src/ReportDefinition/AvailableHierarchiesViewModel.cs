/*
 * Drives a searchable, multi-selectable tree of OLAP hierarchies for one report axis. A measure
 * group chosen in the embedded picker narrows which nodes the tree builder shows, rebuilds the
 * children and then reapplies the current search. Searching walks every node through ForAllNodes,
 * which loads children on demand and visits them before their parent, so a parent's visibility can
 * depend on its already-updated children. A semaphore lets only one walk run at a time, and each
 * walk stops early once the search text it started with is no longer current.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class AvailableHierarchiesViewModel
        : AxisViewModel, IMultiselectTreeViewViewModel
    {

        /// <summary>
        /// Raised after the tree has been rebuilt for a new measure group selection, before the
        /// search is reapplied.
        /// </summary>
        public event EventHandler MeasureGroupSelected;

        public ObservableCollection<ListItemWithChildrenViewModelBase> SelectedItems { get; } = new ObservableCollection<ListItemWithChildrenViewModelBase>();

        public AvailableHierarchiesViewModel(ApplicationContext ctx, Axis axis, Report rep) : base(ctx, axis, rep, allowMultiSelect: true)
        {

            // The command runs the search on a thread-pool thread, whereas changing SearchText
            // runs it synchronously on the caller's thread.
            Search = new AsyncCommand(async _ => await DoSearchAsync());
            ClearSearch = new RelayCommand(_ =>
            {
                SearchText = "";
            });


            MeasureGroupPicker = new MeasureGroupPickerViewModel();
            MeasureGroupPicker.SetContext(Report.Connection, true);
            MeasureGroupPicker.SelectedValueChanged += (s, e) => OnMeasureGroupSelected(e.Data);
        }

        private void OnMeasureGroupSelected(string[] measureGroups)
        {
            // The visible groups are set and the children rebuilt before DoSearch, so the search
            // filter applies to the new nodes rather than the discarded ones.
            TreeBuilder.SetVisibleMeasureGroups(measureGroups);
            UpdateChildren();

            MeasureGroupSelected?.Invoke(this, new EventArgs());
            DoSearch();
        }

        public MeasureGroupPickerViewModel MeasureGroupPicker { get; private set; }

        public string SelectedMeasureGroup
        {
            get { return MeasureGroupPicker.SelectedValue; }
            set
            {
                if (MeasureGroupPicker.SelectedValue != value)
                {
                    MeasureGroupPicker.SelectedValue = value;
                    OnPropertyChanged(nameof(SelectedMeasureGroup));
                    OnMeasureGroupSelected(MeasureGroupPicker.SelectedValues);
                }
            }
        }

        #region ShowOptions
        private bool _showOptions = true;
        public bool ShowOptions
        {
            get { return _showOptions; }
            set
            {
                if (_showOptions != value)
                {
                    _showOptions = value;
                    OnPropertyChanged(nameof(ShowOptions));
                }
            }
        }
        #endregion ShowOptions

        #region ExpandAll
        private bool _expandAll;
        public bool ExpandAll
        {
            get { return _expandAll; }
            set
            {
                if (_expandAll != value)
                {
                    _expandAll = value;
                    OnPropertyChanged(nameof(ExpandAll));
                }
            }
        }

        #endregion ExpandAll


        #region Search
        public IAsyncCommand Search { get; private set; }


        public ICommand ClearSearch { get; private set; }


        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (SearchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));

                    DoSearch();
                }
            }
        }

        private async Task DoSearchAsync() => await Task.Run(new Action(DoSearch));
        private void DoSearch()
        {
            var currentSearchText = SearchText;
            // An empty or null text resets every node: collapsed, unchecked and visible again.
            if (string.IsNullOrEmpty(SearchText))
            {
                ExpandAll = false;
                ForAllNodes(n =>
                {
                    n.IsChecked = n.IsExpanded = false;
                    n.IsVisible = true;
                }, () => currentSearchText != SearchText);
                return;
            }

            ExpandAll = true;
            // Children are handled before their parent, so the Any check sees already-updated
            // children. Example with text "amount": leaf "Sales Amount" is checked and visible,
            // and its parent "Sales" is unchecked but stays visible through that child.
            ForAllNodes(n =>
            {
                n.IsExpanded = true;
                n.IsChecked = n.Caption.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);
                n.IsVisible = n.IsChecked || n.Children.Any(c => c?.IsVisible == true);
            }, () => currentSearchText != SearchText);

        }

        #endregion Search

        /// <summary>
        /// A count of one means only one traversal runs at a time, even when a background search
        /// overlaps a synchronous one.
        /// </summary>
        private readonly SemaphoreSlim _mutex = new SemaphoreSlim(1);

        /// <summary>
        /// Loads each node's children if needed and recurses into them before applying action to
        /// the node itself. Every top-level child must be an OlapNodeViewModel or the foreach cast
        /// throws. This overload waits on the semaphore, so action must not call it again or it
        /// blocks forever. When cancel returns true the walk stops and nodes not yet visited keep
        /// their old state.
        /// </summary>
        public void ForAllNodes(Action<ListItemWithChildrenViewModelBase> action, Func<bool> cancel = null)
        {
            _mutex.Wait();
            try
            {
                foreach (OlapNodeViewModel item in Children)
                {
                    if (cancel?.Invoke() == true)
                        break;
                    if (!item.ChildrenLoaded)
                        item.LoadChildren();
                    ForAllNodes(item.Children, action, cancel);
                    action(item);
                }
            }
            finally
            {
                _mutex.Release();
            }
        }

        private void ForAllNodes(ObservableCollectionEx<ListItemViewModelBase> children, Action<ListItemWithChildrenViewModelBase> action, Func<bool> cancel)
        {
            // Only items that can have children are visited; other entries are skipped and never
            // passed to action.
            foreach (ListItemWithChildrenViewModelBase item in children.OfType<ListItemWithChildrenViewModelBase>())
            {
                if (cancel?.Invoke() == true)
                    break;

                if (!item.ChildrenLoaded)
                    item.LoadChildren();
                if (item.Children.Count > 0)
                    ForAllNodes(item.Children, action, cancel);
                action(item);
            }
        }


        #region AllowMultiselect

        private bool _allowMultiselect;

        public bool AllowMultiselect
        {
            get { return _allowMultiselect; }
            set { this.CompareAndUpdate(ref _allowMultiselect, value, nameof(AllowMultiselect)); }
        }
        #endregion  // AllowMultiselect

        public override object GetData(object dataContext, object subContext)
        {
            // In multi-select mode the drag payload holds one DragDropOlapNode per selected OLAP
            // node, in the order of SelectedItems; other selected types are dropped, and an empty
            // selection yields an empty array.
            if (AllowMultiselect)
                return SelectedItems
                    .OfType<OlapNodeViewModel>()
                    .Select(n => new DragDropOlapNode(n.NodeBuilder))
                    .ToArray();

            return base.GetData(dataContext, subContext);
        }

    }
}
