// Stand-in for Microsoft.SqlServer.Management.SqlParser.SqlCodeDom: the parse tree of the SELECT statements
// (select clause, its columns, nested queries, WHERE and GROUP BY) and a recursive visitor over it.
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.SqlParser.SqlCodeDom
{
	public enum LiteralValueType { Default, Binary, Integer, Money, Null, Numeric, Real, String, UnicodeString }

	public class SqlCodeObject
	{
		public string Sql { get; internal set; }
		public List<SqlCodeObject> Children { get; } = new List<SqlCodeObject>();
		public virtual void Accept(SqlCodeObjectRecursiveVisitor visitor) { visitor.VisitChildren(this); }
		public override string ToString() { return Sql; }
	}

	public class SqlScript : SqlCodeObject { }

	public class SqlQuerySpecification : SqlCodeObject { }

	public class SqlIdentifier : SqlCodeObject
	{
		public string Value { get; internal set; }
	}

	public class SqlSelectClause : SqlCodeObject
	{
		public bool IsDistinct { get; internal set; }
		public override void Accept(SqlCodeObjectRecursiveVisitor visitor) { visitor.Visit(this); }
	}

	public class SqlScalarExpression : SqlCodeObject { }

	public class SqlSelectScalarExpression : SqlCodeObject
	{
		public SqlIdentifier Alias { get; internal set; }
		public SqlScalarExpression Expression { get; internal set; }
		public override void Accept(SqlCodeObjectRecursiveVisitor visitor) { visitor.Visit(this); }
	}

	public class SqlScalarRefExpression : SqlScalarExpression
	{
		public IList<SqlIdentifier> MultipartIdentifier { get; internal set; }
	}

	public class SqlLiteralExpression : SqlScalarExpression
	{
		public LiteralValueType Type { get; internal set; }
		public string Value { get; internal set; }
	}

	public class SqlWhereClause : SqlCodeObject
	{
		public override void Accept(SqlCodeObjectRecursiveVisitor visitor) { visitor.Visit(this); }
	}

	public class SqlGroupByClause : SqlCodeObject
	{
		public override void Accept(SqlCodeObjectRecursiveVisitor visitor) { visitor.Visit(this); }
	}

	/// <summary>Visits every node depth first; override a Visit to act on one kind of node and call base to go on into its children.</summary>
	public abstract class SqlCodeObjectRecursiveVisitor
	{
		internal void VisitChildren(SqlCodeObject codeObject)
		{
			foreach (var child in codeObject.Children)
				child.Accept(this);
		}

		public virtual void Visit(SqlSelectClause codeObject) { VisitChildren(codeObject); }
		public virtual void Visit(SqlSelectScalarExpression codeObject) { VisitChildren(codeObject); }
		public virtual void Visit(SqlWhereClause codeObject) { VisitChildren(codeObject); }
		public virtual void Visit(SqlGroupByClause codeObject) { VisitChildren(codeObject); }
	}
}
