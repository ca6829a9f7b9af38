/*
 * Builds an aggregate request on top of an existing table query. It holds three parts: group-by
 * field names, a list of aggregate specifications, and where clauses stored in a string-keyed
 * dictionary. The constructor creates all three collections empty. Their setters are private, so
 * callers fill the collections but cannot replace them. Where clauses form a tree: LogicalClause
 * and CombinationClause hold child clauses, while ComparisonClause, InClause and SearchClause are
 * leaves carrying values or search text.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Relational
{
    public class AggregateQuery : QueryModifier
    {
        /// <summary>
        /// Pairs a field with an aggregate type and an output alias; nothing is validated, so any
        /// of the strings may be null.
        /// </summary>
        public class Aggregate
        {
            public string Field { get; set; }
            public AggregateTypes Type { get; set; }
            public string Alias { get; set; }

            public Aggregate(string field, AggregateTypes type, string alias)
            {
                Field = field;
                Type = type;
                Alias = alias;
            }
        }

        public List<string> GroupBy { get; private set; }

        public List<Aggregate> Aggregates { get; private set; }

        public Dictionary<string, WhereClauseBase> Where { get; private set; }

        public AggregateQuery(ITableQuery query)
            : base(query)
        {
            GroupBy = new List<string>();
            Aggregates = new List<Aggregate>();
            Where = new Dictionary<string, WhereClauseBase>();
        }

        /// <summary>
        /// The protected constructor lets only subclasses be created; the base carries no data and
        /// only gives the clause tree one common type.
        /// </summary>
        public abstract class WhereClauseBase
        {
            protected WhereClauseBase()
            {
            }
        }

        /// <summary>
        /// Child clauses are combined under the given LogicalTypes; the list starts empty and can
        /// hold further logical clauses for nesting.
        /// </summary>
        public class LogicalClause : WhereClauseBase
        {
            public LogicalClause(LogicalTypes type)
            {
                Type = type;
                Clauses = new List<WhereClauseBase>();
            }

            public List<WhereClauseBase> Clauses { get; private set; }
            public LogicalTypes Type { get; set; }
        }

        /// <summary>
        /// Only the operator is set by the constructor; Value and Value2 are untyped and stay null
        /// until assigned.
        /// </summary>
        public class ComparisonClause : WhereClauseBase
        {
            public ComparisonClause(ComparisonOperators op)
            {
                Operator = op;
            }

            public ComparisonOperators Operator { get; set; }
            public object Value { get; set; }
            public object Value2 { get; set; }
        }

        /// <summary>
        /// CombinationMode is not set here, so it holds the enum's zero value until assigned.
        /// </summary>
        public class CombinationClause : WhereClauseBase
        {
            public CombinationClause()
            {
                Clauses = new List<WhereClauseBase>();
            }

            public List<WhereClauseBase> Clauses { get; private set; }
            public SetFunctionCombinationModes CombinationMode { get; set; }
        }

        /// <summary>
        /// Values stays null until a caller assigns a sequence.
        /// </summary>
        public class InClause : WhereClauseBase
        {
            public IEnumerable<object> Values { get; set; }
        }

        public class SearchClause : WhereClauseBase
        {
            public string Text { get; set; }
            public CaseSensitivities CaseSensitivity { get; set; }
            public SearchStringTypes SearchStringType { get; set; }
        }
    }
}
