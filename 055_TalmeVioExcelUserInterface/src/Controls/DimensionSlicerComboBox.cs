/*
 * Fills a read-only drop-down with the workbook's dimension slicers that match one source: a
 * dimension name, a table column, a hierarchy or a custom predicate. It can also append entries
 * for grids that track the active cell. Every setter except AllowActiveCellItems rebuilds the list
 * through UpdateCombo, and nothing is listed until Workbook is set. Setting Dimension, Column or
 * Hierarchy clears the other two, so only one source drives the lookup. Callers read the choice
 * through SelectedDimensionSlicer or SelectedActiveCell; each returns null when the selected item
 * is of the other kind or nothing is selected.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using View = TalmeVio.View;
using Resources = TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DimensionSlicerComboBox : PlainComboBox
    {
        /// <summary>
        /// Drop-down width in pixels, applied once by the constructor.
        /// </summary>
        private const int MinimumDropDownWidth = 250;
        private TalmeVio.Excel.Model.Workbook _workbook;
        private string _dimension;
        private View.Tabular.ITableColumn _column;
        private View.Tabular.IHierarchy _hierarchy;
        /// <summary>
        /// Passed to the dimension, column and hierarchy lookups so that slicer is left out; the
        /// CustomFilter path does not receive it.
        /// </summary>
        private DimensionSlicer _excludedSlicer;
        /// <summary>
        /// Consulted only when no dimension, column or hierarchy is set.
        /// </summary>
        private Predicate<DimensionSlicer> _customFilter;

        public DimensionSlicerComboBox()
        {
            // DropDownList stops free typing, so the selection is either one of the built items or
            // nothing.
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            DropDownWidth = MinimumDropDownWidth;
            // Off by default; its setter does not rebuild the list, so set it before one of the
            // rebuilding setters.
            AllowActiveCellItems = false;
        }

        /// <summary>
        /// Holds a slicer with its caption, computed when the list is built; ToString gives the
        /// text the ComboBox shows.
        /// </summary>
        private class ComboItem
        {
            internal DimensionSlicer slicer;
            internal string description;

            public override string ToString()
            {
                return this.description;
            }
        }

        /// <summary>
        /// Entry standing for a grid that tracks the active cell; its text is the resource format
        /// filled with the grid caption.
        /// </summary>
        private class ActiveCellItem
        {
            internal Grid srcGrid;
            internal string _dim;

            public override string ToString()
            {
                return string.Format(Resources.TextResources.GetString("slicerActiveCell"), srcGrid.Caption);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TalmeVio.Excel.Model.Workbook Workbook
        {
            get
            {
                return _workbook;
            }
            set
            {
                _workbook = value;
                UpdateCombo();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Dimension
        {
            get
            {                
                return _dimension;
            }
            set
            {
                // Clearing the other two sources leaves UpdateCombo's priority chain only one
                // branch to take.
                _dimension = value;
                _column = null;
                _hierarchy = null;
                UpdateCombo();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal View.Tabular.ITableColumn Column
        {
            get
            {
                return _column;
            }
            set
            {
                _dimension = null;
                _column = value;
                _hierarchy = null;
                UpdateCombo();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal View.Tabular.IHierarchy Hierarchy
        {
            get
            {
                return _hierarchy;
            }
            set
            {
                _dimension =null;
                _column = null;
                _hierarchy = value;
                UpdateCombo();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DimensionSlicer ExcludedSlicer
        {
            get
            {
                return _excludedSlicer;
            }
            set
            {
                _excludedSlicer = value;
                UpdateCombo();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Predicate<DimensionSlicer> CustomFilter
        {
            get
            {
                return _customFilter;
            }
            set
            {
                _customFilter = value;
                UpdateCombo();
            }
        }

        public bool AllowActiveCellItems { get; set; }

        public DimensionSlicer SelectedDimensionSlicer
        {
            get
            {
                // The as-cast yields null both for an active-cell entry and for an empty
                // selection.
                var item = this.SelectedItem as ComboItem;
                if (item == null)
                    return null;
                return item.slicer;
            }
        }

        public Grid SelectedActiveCell
        {
            get
            {
                var item = this.SelectedItem as ActiveCellItem;
                if (item == null)
                    return null;
                return item.srcGrid;
            }
        }

        /// <summary>
        /// Rebuilds from scratch on every call, which discards the current selection.
        /// </summary>
        private void UpdateCombo()
        {
            this.Items.Clear();
            if (_workbook == null)
                return;

            IEnumerable<ComboItem> slicers = null;
            // Priority is dimension, then column, then hierarchy, then custom filter; with none
            // set, no slicer entries appear.
            if (_dimension != null)
                slicers = GetCubeSlicers();
            else if (_column != null)
                slicers = GetColumnSlicers();
            else if (_hierarchy != null)
                slicers = GetHierarchySlicers();
            else if (CustomFilter != null)
                slicers = GetSlicers(CustomFilter);
            if (slicers != null)
                this.Items.AddRange(slicers.ToArray() );

            // Active-cell entries come after all slicer entries.
            if (AllowActiveCellItems)
            {
                //  add ActiveCellItem objects
                this.Items.AddRange(GetActiveCellsItems().ToArray());
            }
            // Selecting index 0 means a non-empty list always starts with a selection; an empty
            // list keeps none.
            if (this.Items.Count >0)
                this.SelectedIndex = 0;
        }

        private IEnumerable<ActiveCellItem> GetActiveCellsItems()
        {
            // Only the dimension-name source produces active-cell entries; for the other sources
            // this sequence is empty.
            if (_dimension != null)
            {
                foreach (Grid srcgrid in Workbook.FindGrids(grid => grid.ActiveCellTracking && grid.Report != null))
                {
                    Dimension srcdim;
                    if (srcgrid.Report.TryFindDimension(_dimension, out srcdim) && srcdim != null)
                    {

                        // A grid qualifies only when the dimension sits on its column or row axis.
                        if (srcdim.Dimensions.Axis.ID == Axes.Columns || srcdim.Dimensions.Axis.ID == Axes.Rows)
                        {
                            //  Ensure that multiple measures cannot be selected,
                            //  which would  result in an odd ordering of positions
                            yield return new ActiveCellItem() { srcGrid = srcgrid, _dim = _dimension };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Select is lazy; UpdateCombo's ToArray is what runs GetCaption for each slicer.
        /// </summary>
        private IEnumerable<ComboItem> CreateSlicerItems(IEnumerable<DimensionSlicer> slicers)
        {
            return slicers.Select(slicer => new ComboItem() { slicer = slicer, description = slicer.GetCaption(_workbook) });
        }

        private IEnumerable<ComboItem> GetSlicers(Predicate<DimensionSlicer> filter)
        {
            // A new SlicerFilter is built on each rebuild, bound to the current workbook.
            var sf = new View.DimensionSlice.SlicerFilter(_workbook);
            return CreateSlicerItems(sf.GetSlicers(filter));
        }

        private IEnumerable<ComboItem> GetColumnSlicers()
        {
            View.DimensionSlice.SlicerFilter sf = new View.DimensionSlice.SlicerFilter(_workbook);
            return CreateSlicerItems(sf.GetColumnSlicers(_column, _excludedSlicer));
        }

        private IEnumerable<ComboItem> GetHierarchySlicers()
        {
            View.DimensionSlice.SlicerFilter sf = new View.DimensionSlice.SlicerFilter(_workbook);
            return CreateSlicerItems(sf.GetHierarchySlicers(_hierarchy, _excludedSlicer));
        }

        private IEnumerable<ComboItem> GetCubeSlicers()
        {
            View.DimensionSlice.SlicerFilter sf = new View.DimensionSlice.SlicerFilter(_workbook);
            return CreateSlicerItems(sf.GetCubeSlicers(_dimension, _excludedSlicer));
        }
    }
}
