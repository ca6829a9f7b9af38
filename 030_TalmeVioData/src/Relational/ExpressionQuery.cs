/*
 * Modifies a table query with an ordered list of field expressions, each carrying an optional
 * calculation type and alias.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Relational
{
    public class ExpressionQuery : QueryModifier
    {
        public class Expression
        {
            /// <summary>
            /// A single shared instance selecting "*" with no calculation and no alias, built once
            /// by the static constructor; its setters are public, so changing it affects every
            /// user.
            /// </summary>
            public static Expression SelectAll { get; private set; }

            static Expression()
            {
                SelectAll = new Expression("*", CalculationTypes.None, null);
            }

            public string Field { get; set; }
            public CalculationTypes Type { get; set; }
            public string Alias { get; set; }

            public Expression(string field, CalculationTypes type, string alias)
            {
                Field = field;
                Type = type;
                Alias = alias;
            }
        }

        public List<Expression> Expressions { get; private set; }

        public ExpressionQuery(ITableQuery query)
            : base(query)
        {
            Expressions = new List<Expression>();
        }
    }
}
