/*
 * Writes a column expression, wrapping it in a DAX Calculate call when filters are attached and
 * writing the bare column when there are none. Before each filter is written, Simplify rewrites
 * it: a KeepFilters whose inner table simplifies to a boolean becomes a
 * KeepFilters<BooleanExpression>, and a Filter over a Values table is reduced to its filter
 * clause.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    class Calculate : ColumnExpression, ICalculable
    {
        internal Calculate(Query query) : base(query) { Filters = new List<DaxExpression>(); }

        public ColumnExpression Column
        { get; set; }

        public List<DaxExpression> Filters
        { get; private set; }

        internal override ColumnExpression GetLineageColumn()
        {
            // The lineage is the wrapped column, so callers that look for the source column see
            // through the Calculate wrapper.
            return this.Column;
        }

        protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
        {
            if (Filters.Count == 0) Column.WriteDax(sbDax, IncludeTableName);
            else
            {
                sbDax.Append( " Calculate(");
                Column.WriteDax(sbDax, IncludeTableName);
                foreach (DaxExpression f in Filters)
                {
                    sbDax.Append( ", ");
                    Simplify(f).WriteDax(sbDax);
                }
                sbDax.Append( " )");
            }
        }

        internal DaxExpression Simplify(DaxExpression expr)
        {
            return Simplify(expr, this.m_Query);
        }

        /// <summary>
        /// A KeepFilters is simplified recursively through its inner table. A table result is
        /// stored back into the same KeepFilters object, which is changed in place and returned. A
        /// boolean result replaces the node with a new KeepFilters&lt;BooleanExpression&gt;.
        /// </summary>
        internal static DaxExpression Simplify(DaxExpression expr, Query query)
        {
            if (expr is KeepFilters)
            {
                KeepFilters kf = (KeepFilters)expr;
                DaxExpression inner = Simplify(kf.InnerTable, query);
                if (inner is BooleanExpression) return new KeepFilters<BooleanExpression>(query) { InnerExpression = (BooleanExpression)inner };
                if (inner is TableExpression) kf.InnerTable = (TableExpression)inner;
                return kf;
            }
            if (expr is Filter)
            {
                Filter f = (Filter)expr;
                if (f.Table is Values) return f.FilterClause; // Don't filter at Values stage.
            }
            return expr;
        }
    }
}
