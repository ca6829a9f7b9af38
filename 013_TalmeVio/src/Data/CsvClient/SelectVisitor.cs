/*
 * Walks a parsed SQL statement and gives each SELECT clause its own list of scalar expressions, in
 * visit order. Expressions go into the list of the most recently entered clause. DISTINCT is
 * recorded from the first clause only. Reaching a WHERE or GROUP BY clause throws
 * NotImplementedException.
 */
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using System;
using System.Collections.Generic;

namespace TalmeVio.Data.CsvClient
{
	/// <summary>
	/// Walk the parse tree to find certain nodes.
	/// </summary>
	internal class SelectVisitor : SqlCodeObjectRecursiveVisitor
	{
		int _depth;

		public bool IsDistinct { get; set; }
		public List<List<SqlSelectScalarExpression>> SelectColumns { get; set; } = 
			new List<List<SqlSelectScalarExpression>>();

		public override void Visit(SqlSelectClause codeObject)
		{
			// _depth becomes the index of the list about to be added, so the second clause visited
			// writes to SelectColumns[1].
			_depth = SelectColumns.Count;
			SelectColumns.Add(new List<SqlSelectScalarExpression>());

			if (_depth == 0)
			{
				IsDistinct = codeObject.IsDistinct;
			}

			base.Visit(codeObject);
		}

		public override void Visit(SqlSelectScalarExpression codeObject)
		{
			SelectColumns[_depth].Add(codeObject);

			base.Visit(codeObject);
		}

		public override void Visit(SqlWhereClause codeObject)
		{
			ThrowNotImplementedException("SqlWhereClause");
		}

		public override void Visit(SqlGroupByClause codeObject)
		{
			ThrowNotImplementedException("SqlGroupByClause");
		}

		static string ThrowNotImplementedException(string type)
		{
			throw new NotImplementedException(type + " not implemented.");
		}
	}
}
