/*
 * A column allocator that puts every column into the first select group and builds a
 * SummarizeColumns expression, attaching filters to it rather than wrapping tables.
 * CreateSummarize stores the new SummarizeColumns in _summ, and CreateAddColumns,
 * TryAutoHandleBlanks and GetCalculationContext then use it. CreateSummarize must therefore run
 * before the first two, which read it unguarded.
 */
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.TabularDefinition;
using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class SummarizeAcrossModel : ColumnAllocator
    {
        private SummarizeColumns _summ;

        internal SummarizeAcrossModel(Query qry) : base(qry)
        {
        }

        /// <summary>
        /// No column is given a separate table expression.
        /// </summary>
        internal override bool ColumnRequiresOwnTableExpression(MemberColumn col)
        {
            return false;
        }

        internal override bool TryGetQueryColumns(List<QueryColumnCollection> select, MemberColumn tcol, out QueryColumnCollection summary)
        {
            // All columns share the first group; with no groups this returns false.
            summary = select.FirstOrDefault();

            return (summary != null);
        }

        internal override void ColumnAdded(List<QueryColumnCollection> select, bool canSumm)
        {
        }

        internal override Summarize CreateSummarize(QueryColumnCollection cols)
        {
            _summ = new SummarizeColumns(_qry);

            return _summ;
        }

        internal override AddColumns CreateAddColumns()
        {
            // The added columns take the SummarizeColumns filter collection.
            return new AddColumnsWithCalculate(_qry) { Filters = _summ.Filters };
        }
        
        internal override ICalculable GetCalculationContext(ref TableExpression expr)
        {
            // Until a SummarizeColumns exists, the base class decides the context.
            if (_summ != null)
                return _summ;

            return base.GetCalculationContext(ref expr);
        }

        internal override bool KeepFiltersOnSelectColumns { get { return false; } }
        internal override bool CanUseValuesForSingleColumn { get { return false; } }

        /// <summary>
        /// Blank handling is passed to SummarizeColumns and always reported as done.
        /// </summary>
        internal override bool TryAutoHandleBlanks(bool nonBlank)
        {
            _summ.NonBlank = nonBlank;
            
            return true;            
        }

        /// <summary>
        /// Handles only a TableFilter on a SummarizeColumns; in every other case it returns false
        /// and leaves expr unchanged.
        /// </summary>
        internal override bool TryFilterSelectColumns(ref TableExpression expr, ColumnExpression colExpr, TableFunction columnFunction)
        {
            var summC = expr as SummarizeColumns;
            var filter = columnFunction as TableFilter;

            if (summC != null && filter != null)
            {
                var colMemberExpr = colExpr as MemberColumnExpression;

                if (this._qry.Report.SummarizeColumnsUseTableFilters && colMemberExpr != null)
                {
                    // With both report options set and a filter TreatAs can write, the filter
                    // becomes a TreatAs on the column, written as a variable when the query uses
                    // variables.
                    if (this._qry.Report.SummarizeColumnsUseTreatAs && TreatAs.CanWriteFilter(filter))
                    {
                        TreatAs ta = new TreatAs(this._qry) { WriteAsVariable = this._qry.UseVariables };
                        ta.Columns.Add(colExpr);
                        ta.Filter = filter.Filter;

                        summC.Filters.Add(ta);
                    }
                    else
                    {
                        // Otherwise the filter becomes a FILTER over the column's whole table,
                        // wrapped in KeepFilters.
                        Filter f = new Filter(_qry)
                        {
                            Table = new Table(_qry) { Name = colMemberExpr.Table },
                            FilterClause = _qry.CreateFilter(colExpr, filter.Filter)
                        };

                        KeepFilters kf = new KeepFilters(_qry);
                        kf.InnerTable = f;

                        summC.Filters.Add(kf);
                    }
                }
                else
                {
                    // When table filters are off or the column is not a member column, a boolean
                    // condition wrapped in KeepFilters is added instead.
                    KeepFilters<BooleanExpression> kf = new KeepFilters<BooleanExpression>(_qry);
                    kf.InnerExpression = this._qry.CreateFilter(colExpr, filter.Filter);

                    summC.Filters.Add(kf);
                }

                return true;
            }

            return false;
        }
    }
}
