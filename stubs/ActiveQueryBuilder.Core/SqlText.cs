// Part of the Active Query Builder stand-ins (also compiled into ActiveDatabaseSoftware.ActiveQueryBuilder): SQL text is
// parsed by the served Microsoft.SqlServer.TransactSql.ScriptDom (T-SQL), which also formats it and names its @parameters.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

internal static class SqlText
{
	/// <summary>Parses the text; returns the first error, or null with the formatted text and parameter names.</summary>
	internal static ParseError Parse(string sql, out string formatted, out List<string> parameters)
	{
		formatted = null;
		parameters = new List<string>();
		TSqlFragment fragment;
		IList<ParseError> errors;
		using (var reader = new StringReader(sql ?? ""))
			fragment = new TSql160Parser(true).Parse(reader, out errors);
		if (errors.Count > 0)
			return errors[0];
		new Sql160ScriptGenerator().GenerateScript(fragment, out formatted);
		var names = new Names();
		fragment.Accept(names);
		parameters = names.Found.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
		return null;
	}

	private class Names : TSqlFragmentVisitor
	{
		internal readonly List<string> Found = new List<string>();
		public override void Visit(VariableReference node) { Found.Add(node.Name); }
	}
}
