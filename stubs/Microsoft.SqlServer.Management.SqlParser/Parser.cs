// Stand-in for Microsoft.SqlServer.Management.SqlParser.Parser: Parser.Parse hands the T-SQL to ScriptDom's parser
// and turns the SELECT statements it finds into the SqlCodeDom tree.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using Dom = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.SqlServer.Management.SqlParser.Parser
{
	public class Error
	{
		internal Error(string message, bool isWarning) { Message = message; IsWarning = isWarning; }
		public string Message { get; private set; }
		public bool IsWarning { get; private set; }
		public override string ToString() { return Message; }
	}

	public class ParseResult
	{
		internal ParseResult(SqlScript script, IEnumerable<Error> errors) { Script = script; Errors = errors; }
		public SqlScript Script { get; private set; }
		public IEnumerable<Error> Errors { get; private set; }
	}

	public static class Parser
	{
		public static ParseResult Parse(string sql)
		{
			IList<Dom.ParseError> errors;
			var fragment = new Dom.TSql150Parser(true).Parse(new StringReader(sql ?? ""), out errors);
			var script = new SqlScript { Sql = sql };
			var result = new ParseResult(script, errors.Select(e => new Error(string.Format("Line {0}, column {1}: {2}", e.Line, e.Column, e.Message), false)).ToList());
			// Only SELECT statements become children of the script, placed straight under it with
			// no batch nodes, whereas the real parser's tree holds every statement of each batch.
			var s = fragment as Dom.TSqlScript;
			if (s != null)
				foreach (var batch in s.Batches)
					foreach (var select in batch.Statements.OfType<Dom.SelectStatement>())
						script.Children.Add(Query(select.QueryExpression, sql));
			return result;
		}

		static string Text(Dom.TSqlFragment f, string sql)
		{
			return f == null || f.StartOffset < 0 ? null : sql.Substring(f.StartOffset, f.FragmentLength);
		}

		static SqlCodeObject Query(Dom.QueryExpression q, string sql)
		{
			while (q is Dom.QueryParenthesisExpression p)
				q = p.QueryExpression;
			var spec = q as Dom.QuerySpecification;
			if (spec == null)
				return new SqlCodeObject { Sql = Text(q, sql) };

			var query = new SqlQuerySpecification { Sql = Text(spec, sql) };
			var select = new SqlSelectClause { Sql = Text(spec, sql), IsDistinct = spec.UniqueRowFilter == Dom.UniqueRowFilter.Distinct };
			foreach (var e in spec.SelectElements)
			{
				var scalar = e as Dom.SelectScalarExpression;
				if (scalar == null)
					select.Children.Add(new SqlCodeObject { Sql = Text(e, sql) });
				else
					select.Children.Add(new SqlSelectScalarExpression
					{
						Sql = Text(e, sql),
						Alias = scalar.ColumnName == null ? null : new SqlIdentifier { Value = scalar.ColumnName.Value, Sql = Text(scalar.ColumnName, sql) },
						Expression = Scalar(scalar.Expression, sql),
					});
			}
			query.Children.Add(select);
			// Of the FROM clause, only derived tables are kept, as nested queries, and HAVING and
			// ORDER BY get no node at all; the real tree has its own nodes for the FROM, HAVING
			// and ORDER BY clauses.
			if (spec.FromClause != null)
				foreach (var t in spec.FromClause.TableReferences.OfType<Dom.QueryDerivedTable>())
					query.Children.Add(Query(t.QueryExpression, sql));
			if (spec.WhereClause != null)
				query.Children.Add(new SqlWhereClause { Sql = Text(spec.WhereClause, sql) });
			if (spec.GroupByClause != null)
				query.Children.Add(new SqlGroupByClause { Sql = Text(spec.GroupByClause, sql) });
			return query;
		}

		static SqlScalarExpression Scalar(Dom.ScalarExpression e, string sql)
		{
			if (e is Dom.ColumnReferenceExpression c && c.MultiPartIdentifier != null)
				return new SqlScalarRefExpression
				{
					Sql = Text(e, sql),
					MultipartIdentifier = c.MultiPartIdentifier.Identifiers.Select(i => new SqlIdentifier { Value = i.Value, Sql = Text(i, sql) }).ToList(),
				};
			if (e is Dom.Literal l)
				return new SqlLiteralExpression { Sql = Text(e, sql), Value = l.Value, Type = LiteralType(l.LiteralType) };
			return new SqlScalarExpression { Sql = Text(e, sql) };
		}

		static LiteralValueType LiteralType(Dom.LiteralType t)
		{
			switch (t)
			{
				case Dom.LiteralType.Integer: return LiteralValueType.Integer;
				case Dom.LiteralType.Money: return LiteralValueType.Money;
				case Dom.LiteralType.Numeric: return LiteralValueType.Numeric;
				case Dom.LiteralType.Real: return LiteralValueType.Real;
				case Dom.LiteralType.String: return LiteralValueType.String;
				case Dom.LiteralType.Binary: return LiteralValueType.Binary;
				case Dom.LiteralType.Null: return LiteralValueType.Null;
				default: return LiteralValueType.Default;
			}
		}
	}
}
