/*
 * Writes the DAX reference for a measure column. Measures and KPI parts already exist in the
 * model, so their column query names are looked up. Column aggregations and calculated measures
 * are first registered with the query as new measures and then referenced in brackets by the
 * returned name. The table query name is prefixed only when it is requested and the table name is
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    class MeasureColumnExpression : ColumnExpression
    {
        internal MeasureColumnExpression(Query query) : base(query)
        {
        }

        internal MeasureColumn Measure { get; set; }

        /// <summary>
        /// Holds the name returned by RegisterMeasure, so repeated writes of this instance register
        /// the measure only once; null means it has not been registered yet.
        /// </summary>
        private string _registeredName = null;
        
        protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
        {
            string Table, ColName;
            if (Measure is Measure mc1)
            {
                Table = mc1.TableName;
                ColName = m_Query.DataEngine.GetTableColumnProp(m_Query.Connection, Table, mc1.ColumnName, "XL3_COLUMN_QUERY_NAME");
            }
            else if (Measure is KpiPart kp1)
            {
                Table = kp1.TableName;
                ColName = m_Query.DataEngine.GetTableColumnProp(m_Query.Connection, Table, kp1.ColumnName, "XL3_COLUMN_QUERY_NAME");
            }
            else if (Measure is ColumnAggregation ca1)
            {
                if (_registeredName == null)
                {
                    _registeredName = m_Query.RegisterMeasure(ca1.TableName, GenerateDax(ca1), null);
                }
                Table = ca1.TableName;
                ColName = "[" + _registeredName + "]";
            }
            else if (Measure is CalculatedMeasure cm1)
            {
                if (_registeredName == null)
                {
                    string dax = cm1.Dax.Value;
                    string caption = cm1.Caption;
                    // When the engine recognises the DAX as a colon measure, only the expression
                    // part is registered. A non-empty caption taken from the text replaces the
                    // measure's own caption.
                    if (m_Query.DataEngine.IsDaxColonMeasure(dax, out var daxInferCaption, out var measureDAX))
                    {
                        dax = measureDAX;
                        if (!daxInferCaption.IsNullOrEmpty())
                        {
                            caption = daxInferCaption;
                        }
                    }
                    _registeredName = m_Query.RegisterMeasure(cm1.TableName, dax, caption);
                }
                Table = cm1.TableName;
                ColName = "[" + _registeredName + "]";
            }
            else
                throw new NotImplementedException();
            string TableName = IncludeTableName && !Table.IsNullOrEmpty() ?
                m_Query.DataEngine.GetTableProp(m_Query.Connection, Table, "XL3_TABLE_QUERY_NAME") : "";
            sbDax.Append(TableName + ColName);
        }

        private string GenerateDax(ColumnAggregation mc)
        {
            Dictionary<string, string> column = m_Query.DataEngine.GetTableColumn(m_Query.Connection, mc.TableName, mc.ColumnName);
            return GenerateDax(m_Query.SyntaxProvider, column, mc.Aggregate);
        }
        /// <summary>
        /// Builds a syntax provider from the connection, so code without a Query can produce the
        /// same aggregate expression.
        /// </summary>
        internal static string GenerateDax(TalmeVio.Data.Connection conn, Dictionary<string, string> column, TabularAggregateTypes agg)
        {
            return GenerateDax(SyntaxProviders.SyntaxProviderFactory.Create(conn), column, agg);
        }
        static string GenerateDax(SyntaxProviders.ISyntaxProvider syntax, Dictionary<string, string> column, TabularAggregateTypes agg)
        {
            // The column dictionary must contain this key, or the Dictionary indexer throws
            // KeyNotFoundException.
            string FilterTableAndCol = column["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
            return syntax.GetAggregateExpression(agg, FilterTableAndCol);
        }
    }
}
