using System.Collections.Generic;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	/// <summary>
	/// Base type for every DAX expression that yields TRUE or FALSE (a FILTER condition or a
	/// CALCULATE argument). wroteAny tells a combining expression whether a term was written.
	/// </summary>
	abstract class BooleanExpression : DaxExpression
	{
		internal BooleanExpression(Query query) : base(query)
		{
		}

		internal virtual bool RequiresWriting { get { return true; } }

		protected override void WriteExpression(StringBuilder sbDax)
		{
			WriteExpression(sbDax, out var _);
		}

		protected abstract void WriteExpression(StringBuilder sbDax, out bool wroteAny);

		internal void WriteDax(StringBuilder sbDax, out bool wroteAny)
		{
			if (WriteAsVariable)
			{
				WriteDax(sbDax);
				wroteAny = true;
			}
			else
				WriteExpression(sbDax, out wroteAny);
		}
	}

	/// <summary>
	/// A condition given as DAX text; an empty text means nothing to write.
	/// </summary>
	class BooleanStringExpression : BooleanExpression
	{
		internal BooleanStringExpression(Query query) : base(query)
		{
		}

		public string Expression { get; set; }

		internal override bool RequiresWriting { get { return !string.IsNullOrEmpty(Expression); } }

		protected override void WriteExpression(StringBuilder sbDax, out bool wroteAny)
		{
			wroteAny = RequiresWriting;
			if (wroteAny)
				sbDax.Append("(" + Expression + ")");
		}
	}

	/// <summary>
	/// Joins its conditions with one operator; terms that write nothing are left out.
	/// </summary>
	abstract class BooleanLogicalExpression : BooleanExpression
	{
		private readonly string _operator;

		internal BooleanLogicalExpression(Query query, string op) : base(query)
		{
			_operator = op;
			Expressions = new List<BooleanExpression>();
		}

		public List<BooleanExpression> Expressions { get; private set; }

		internal override bool RequiresWriting { get { return Expressions.Exists(e => e.RequiresWriting); } }

		protected override void WriteExpression(StringBuilder sbDax, out bool wroteAny)
		{
			wroteAny = false;
			sbDax.Append("(");
			foreach (var e in Expressions)
			{
				if (!e.RequiresWriting) continue;
				var sbTerm = new StringBuilder();
				e.WriteDax(sbTerm, out bool wroteTerm);
				if (!wroteTerm) continue;
				if (wroteAny) sbDax.Append(_operator);
				sbDax.Append(sbTerm);
				wroteAny = true;
			}
			sbDax.Append(")");
		}
	}

	class BooleanAndExpression : BooleanLogicalExpression
	{
		internal BooleanAndExpression(Query query) : base(query, " && ")
		{
		}
	}

	class BooleanOrExpression : BooleanLogicalExpression
	{
		internal BooleanOrExpression(Query query) : base(query, " || ")
		{
		}
	}
}
