/*
 * Holds a tabular report's columns as three lists of view models, for the select, where and unused
 * positions, each made by a factory that chooses the view model by column type. UpdateColumns
 * rebuilds all three lists from the report, so references to view models or lists taken earlier
 * point to replaced objects. The Find methods search only the select and where lists and return
 * the first view model of the wanted type that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.TabularDefinition;
 
using  TalmeVio.ViewModel.Connections;
using TalmeVio.View.Tabular;

namespace TalmeVio.ViewModel.Tabular
{
    /// <summary> Container of a tabular data report definition </summary>
    public class ColumnSetsViewModel : SerialisableObjectViewModelBase
    {
        #region Private fields

        /// <summary>
        /// Supplies the connection given to every column view model.
        /// </summary>
        TabularReport _report;
        ReportDesigner _designer;

        #endregion

        #region Constructors

        public ColumnSetsViewModel(ApplicationContext ctx, TabularReport rep) : base(ctx)
        {
            _report = rep;
            _designer = new ReportDesigner(ctx.DataEngine, rep);

            UpdateColumns(rep);
        }

        #endregion

        #region Public properties

        public List<ColumnViewModel> SelectColumns { get; private set; }
        public List<ColumnViewModel> WhereColumns { get; private set; }
        public List<ColumnViewModel> UnusedColumns { get; private set; }

        /// <summary>
        /// Swaps in new lists rather than emptying the old ones, so lists handed out earlier keep
        /// their old contents.
        /// </summary>
        public void Clear()
        {
            SelectColumns = new List<ColumnViewModel>();
            WhereColumns = new List<ColumnViewModel>();
            UnusedColumns = new List<ColumnViewModel>();
        }

        /// <summary>
        /// Gives the list for a position; any value other than the three handled ones throws.
        /// </summary>
        public IEnumerable<ColumnViewModel> this[ColumnPositions position]
        {
            get
            {
                switch (position)
                {
                    case ColumnPositions.Select: return SelectColumns;
                    case ColumnPositions.Where: return WhereColumns;
                    case ColumnPositions.Unused: return UnusedColumns;
                    default: throw new NotImplementedException();
                }
            }
        }

        public void UpdateColumns(TabularReport rep)
        {
            Clear();
            SelectColumns.AddRange(GetColumnViewModels(rep.SelectColumns));
            WhereColumns.AddRange(GetColumnViewModels(rep.WhereColumns));
            UnusedColumns.AddRange(GetColumnViewModels(rep.UnusedColumns));
        }

        IEnumerable<ColumnViewModel> GetColumnViewModels(ColumnCollection columns)
        {
            // Select is lazy, but AddRange enumerates it at once, so the view models are made
            // during UpdateColumns.
            return columns.Select(c => GetColumnViewModel(_ctx, _report.Connection, c));
        }
        #endregion

        #region static methods

        /// <summary>
        /// Tests KpiPart, then MeasureColumn, then HierarchyColumn, so a column that is more than
        /// one of these gets the first match, and any other column gets a plain ColumnViewModel.
        /// The caption is copied in every case.
        /// </summary>
        static public ColumnViewModel GetColumnViewModel(ApplicationContext ctx, Data.Connection conn, Column c)
        {
            ColumnViewModel vm;

            if (c is KpiPart)
            {
                vm = new TableKPIViewModel(ctx, (KpiPart)c, conn);
            }
            else if (c is MeasureColumn)
            {
                vm = new MeasureColumnViewModel(ctx, (MeasureColumn)c, conn);
            }
            else if (c is HierarchyColumn)
            {
                vm = new TableHierarchyViewModel(ctx, (HierarchyColumn)c, conn);
            }
            else
                vm = new ColumnViewModel(ctx, c);

            vm.Caption = c.Caption;

            return vm;
        }

        #endregion

        #region Data APIs

        public MeasureColumnViewModel FindMeasure(string table, string measure, string caption)
        {
            return FindColumn<MeasureColumnViewModel>(
                c => c.TableName == table && c.ColumnName == measure && c.Caption == caption);
        }

        /// <summary>
        /// Also needs an aggregate column with the given aggregation; the cast is reached only when
        /// IsColumnAggregate is true.
        /// </summary>
        public MeasureColumnViewModel FindMeasure(string table, string measure, string caption, TabularAggregateTypes agg)
        {
            return FindColumn<MeasureColumnViewModel>(
                c => c.IsColumnAggregate && c.TableName == table && c.ColumnName == measure && c.Caption == caption && ((ColumnAggregation)c.MeasureColumn).Aggregate == agg);
        }

        public ColumnViewModel FindColumn(string table, string column, string caption)
        {
            return FindColumn<ColumnViewModel>(c => c.TableName == table && c.ColumnName == column && c.Caption == caption);
        }

        public TableHierarchyViewModel FindHierarchy(string table, string hierarchy)
        {
            return FindColumn<TableHierarchyViewModel>(vm =>
                vm.GetType() == typeof(TableHierarchyViewModel) && // don't allow things that inherit from TableHierarchViewModel such as TableColumnViewModel
                vm.TableName == table && vm.HierarchyName == hierarchy);
        }

        /// <summary>
        /// Looks through select columns before where columns and returns the first match, or null
        /// when none matches; unused columns are never searched.
        /// </summary>
        public TColumnViewModel FindColumn<TColumnViewModel>(Predicate<TColumnViewModel> predicate)
            where TColumnViewModel : ColumnViewModel
        {
            var cols = new List<List<ColumnViewModel>>();
            cols.Add(SelectColumns);
            cols.Add(WhereColumns);

            foreach (var colset in cols)
            {
                foreach (var vm in colset)
                {
                    var c = vm as TColumnViewModel;
                    if (c != null && predicate(c)) return c;
                }
            }
            return default(TColumnViewModel);
        }
        #endregion
    }
}
