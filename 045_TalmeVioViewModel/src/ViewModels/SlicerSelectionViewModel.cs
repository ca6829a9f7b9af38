/*
 * Builds the choices for a slicer selection list. At most one of CubeHierarchy, TabularColumn and
 * TabularHierarchy is set at a time, because setting one clears the other two. A change to any of
 * them, or to ExcludedSlicer or CustomFilter, rebuilds Items. Slicer entries come from a
 * SlicerFilter over the workbook, chosen by the first source set, in the order cube, column,
 * hierarchy, custom filter. When AllowActiveCellItems is true, active-cell entries for grids
 * follow. The chosen entry is read back as either a DimensionSlicer or a source Grid.
 */
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using TalmeVio.View.Tabular;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalmeVio.ViewModel.ViewModels
{
    public class SlicerSelectionViewModel : ViewModelBase
    {
        private string _cubeHierarchy;
        private ITableColumn _tabularColumn;
        private IHierarchy _tabularHierarchy;
        private DimensionSlicer _excludedSlicer;
        private Predicate<DimensionSlicer> _customFilter;
        private bool _allowActiveCellItems;
        private SelectionItem _selectedItem;

        public string CubeHierarchy
        {
            get { return _cubeHierarchy; }
            set
            {
                // Assigning the current value returns early, with no rebuild.
                if (_cubeHierarchy == value)
                    return;

                _cubeHierarchy = value;
                _tabularColumn = null;
                _tabularHierarchy = null;
                UpdateCombo();
            }
        }

        public ITableColumn TabularColumn
        {
            get { return _tabularColumn; }
            set
            {
                if (_tabularColumn == value)
                    return;

                // Clears the other two sources so that only the tabular column drives the rebuild.
                _cubeHierarchy = null;
                _tabularColumn = value;
                _tabularHierarchy = null;
                UpdateCombo();
            }
        }

        public IHierarchy TabularHierarchy
        {
            get { return _tabularHierarchy; }
            set
            {
                if (_tabularHierarchy == value)
                    return;

                _cubeHierarchy = null;
                _tabularColumn = null;
                _tabularHierarchy = value;
                UpdateCombo();
            }
        }

        public DimensionSlicer ExcludedSlicer
        {
            get { return _excludedSlicer; }
            set
            {
                // The excluded slicer is passed to the cube, column and hierarchy lookups, but not
                // to the custom-filter lookup.
                if (_excludedSlicer == value)
                    return;

                _excludedSlicer = value;
                UpdateCombo();
            }
        }

        public Predicate<DimensionSlicer> CustomFilter
        {
            get { return _customFilter; }
            set
            {
                if (_customFilter == value)
                    return;

                // Used only when none of the three source properties is set.
                _customFilter = value;
                UpdateCombo();
            }
        }

        /// <summary>
        /// Changing this neither rebuilds nor notifies. Set it before setting a source property so
        /// that active-cell entries appear on the next rebuild.
        /// </summary>
        public bool AllowActiveCellItems
        {
            get { return _allowActiveCellItems; }
            set
            {
                if (_allowActiveCellItems == value)
                    return;

                _allowActiveCellItems = value;
            }
        }

        public SelectionItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem == value)
                    return;

                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// Null when the selection is an active-cell entry or nothing is selected.
        /// </summary>
        public DimensionSlicer SelectedDimensionSlicer => (SelectedItem as SlicerItem)?.Slicer;

        /// <summary>
        /// Null when the selection is a slicer entry or nothing is selected.
        /// </summary>
        public Grid SelectedActiveCell => (SelectedItem as ActiveCellItem)?.SourceGrid;

        /// <summary>
        /// Base for list entries; each kind supplies its own Caption.
        /// </summary>
        public abstract class SelectionItem
        {
            public abstract string Caption { get; }
        }


        public class SlicerItem : SelectionItem
        {
            public SlicerItem(DimensionSlicer slicer, string caption)
            {
                Slicer = slicer;
                Caption = caption;
            }

            public DimensionSlicer Slicer { get; }

            public override string Caption { get; }
        }

        public class ActiveCellItem : SelectionItem
        {
            public ActiveCellItem(Grid sourceGrid, string hierarchy)
            {
                SourceGrid = sourceGrid;
                Hierarchy = hierarchy;
            }

            public Grid SourceGrid { get; }

            public string Hierarchy { get; }

            /// <summary>
            /// Computed on each read from the localised format and the grid's current caption, so
            /// it follows later renames of the grid.
            /// </summary>
            public override string Caption
            {
                get
                {
                    return string.Format(TextResources.GetString("slicerActiveCell"), SourceGrid.Caption);
                }
            }
        }

        public ObservableCollection<SelectionItem> Items { get; } = new ObservableCollection<SelectionItem>();

        private void UpdateCombo()
        {
            // Items is emptied before refilling. SelectedItem is not touched here.
            Items.Clear();

            IEnumerable<SlicerItem> slicerItems = null;

            // Only the first non-null source in this chain is used, even if CustomFilter is also
            // set.
            if (_cubeHierarchy != null)
            {
                slicerItems = GetCubeSlicers();
            }
            else if (_tabularColumn != null)
            {
                slicerItems = GetColumnSlicers();
            }
            else if (_tabularHierarchy != null)
            {
                slicerItems = GetHierarchySlicers();
            }
            else if (_customFilter != null)
            {
                slicerItems = GetSlicers(_customFilter);
            }

            if (slicerItems != null)
            {
                // ToArray forces the lazy slicer query, and with it each caption lookup, before
                // the items are added.
                Items.AddRange(slicerItems.ToArray());
            }

            // Active-cell entries always come after any slicer entries.
            if (AllowActiveCellItems)
                Items.AddRange(GetActiveCellsItems().ToArray());

            // A null name is the usual INotifyPropertyChanged signal that every property may have
            // changed. This refreshes Items and the derived selection properties at once.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Lazy iterator that yields entries only for a cube hierarchy; tabular sources get none. A
        /// grid qualifies when it tracks the active cell, has a report, and that report places the
        /// hierarchy on the columns or rows axis.
        /// </summary>
        private IEnumerable<ActiveCellItem> GetActiveCellsItems()
        {
            if (_cubeHierarchy != null)
            {
                IEnumerable<Grid> activeCellGrids = Workbook.FindGrids(grid => grid.ActiveCellTracking && grid.Report != null);
                foreach (Grid sourceGrid in activeCellGrids)
                {
                    if (sourceGrid.Report.TryFindDimension(_cubeHierarchy, out TalmeVio.Data.ReportDefinition.Dimension hierarchy) && hierarchy != null)
                    {
                        // A hierarchy found on any other axis yields no entry for that grid.
                        if (hierarchy.Dimensions.Axis.ID == Data.ReportDefinition.Axes.Columns || hierarchy.Dimensions.Axis.ID == Data.ReportDefinition.Axes.Rows)
                            yield return new ActiveCellItem(sourceGrid, _cubeHierarchy);
                    }
                }
            }
        }

        /// <summary>
        /// The caption provider is resolved once per call. Captions are fetched lazily, one per
        /// slicer, when the result is enumerated.
        /// </summary>
        private IEnumerable<SlicerItem> CreateSlicerItems(IEnumerable<DimensionSlicer> slicers)
        {
            ICaptionProvider capProv = ServiceProvider.Current.GetInstance<ICaptionProvider>();
            return slicers.Select(slicer => new SlicerItem(slicer, capProv.GetCaption(slicer)));
        }

        /// <summary>
        /// Unlike the other three lookups, this one takes no excluded slicer.
        /// </summary>
        private IEnumerable<SlicerItem> GetSlicers(Predicate<DimensionSlicer> filter)
        {
            var filterProvider = new SlicerFilter(Workbook);
            var slicers = filterProvider.GetSlicers(filter);
            return CreateSlicerItems(slicers);
        }

        private IEnumerable<SlicerItem> GetColumnSlicers()
        {
            var filterProvider = new SlicerFilter(Workbook);
            var slicers = filterProvider.GetColumnSlicers(_tabularColumn, _excludedSlicer);
            return CreateSlicerItems(slicers);
        }

        private IEnumerable<SlicerItem> GetHierarchySlicers()
        {
            var filterProvider = new SlicerFilter(Workbook);
            var slicers = filterProvider.GetHierarchySlicers(_tabularHierarchy, _excludedSlicer);
            return CreateSlicerItems(slicers);
        }

        private IEnumerable<SlicerItem> GetCubeSlicers()
        {
            var filterProvider = new SlicerFilter(Workbook);
            var slicers = filterProvider.GetCubeSlicers(_cubeHierarchy, _excludedSlicer);
            return CreateSlicerItems(slicers);
        }
    }
}
