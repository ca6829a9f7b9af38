// Stand-in for Active Query Builder 1.x for WinForms (ActiveDatabaseSoftware.ActiveQueryBuilder and its ExpressionEditor),
// which no registry serves. The builder draws no diagram: it keeps its providers and options, its SQL is parsed by
// ScriptDom (SqlText.cs, T-SQL; text that does not parse throws SQLError), and it builds no query object model, so
// SubQueries is empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ActiveDatabaseSoftware.ActiveQueryBuilder
{
	public enum ObjectsGroupingType { None = 0, Owners = 1, Databases = 2 }
	public enum ObjectsSortingType { None = 0, Name = 1, FullName = 2 }
	public enum LinkSideType { Inner = 0, Outer = 1 }

	public class SQLError : Exception
	{
		public SQLError(string message) : base(message) { }
	}

	public class BaseSyntaxProvider : Component { }
	public class UniversalSyntaxProvider : BaseSyntaxProvider { }
	public class MSSQLSyntaxProvider : BaseSyntaxProvider { }
	public class MSAccessSyntaxProvider : BaseSyntaxProvider { }
	public class OracleSyntaxProvider : BaseSyntaxProvider { }
	public class MySQLSyntaxProvider : BaseSyntaxProvider { }
	public class PostgreSQLSyntaxProvider : BaseSyntaxProvider { }

	public class BaseMetadataProvider : Component
	{
		public IDbConnection Connection { get; set; }
	}
	public class OLEDBMetadataProvider : BaseMetadataProvider { }
	public class ODBCMetadataProvider : BaseMetadataProvider { }
	public class PostgreSQLMetadataProvider : BaseMetadataProvider { }

	public class Parameter
	{
		public Parameter(string fullName) { FullName = fullName; }
		public string FullName { get; }
	}

	public class ParameterList : List<Parameter> { }

	public class MetadataObject
	{
		public string FullNameStr { get; set; }
	}

	public class DataSourceField
	{
		public string NameStr { get; set; }
	}

	public abstract class QueryBase
	{
		/// <summary>
		/// Returns an empty string here, whereas Active Query Builder builds the SQL text of the
		/// query or query part.
		/// </summary>
		public virtual string GetResultSQL() { return ""; }
	}

	public class UnionSubQuery : QueryBase
	{
		public string UnionOperatorFull { get; set; }
		public FromClause FromClause { get; } = new FromClause();
	}

	public class UnionGroup : QueryBase
	{
		private readonly List<QueryBase> _children = new List<QueryBase>();
		public string UnionOperatorFull { get; set; }
		/// <summary>
		/// No children are ever added, so Count is 0 and any index throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public int Count { get { return _children.Count; } }
		public QueryBase this[int index] { get { return _children[index]; } }
	}

	public class SubQuery : UnionGroup { }

	public class Query : SubQuery
	{
		/// <summary>
		/// Always null here, where Active Query Builder returns the first SELECT of the query.
		/// </summary>
		public UnionSubQuery FirstSelect() { return null; }
	}

	public class DataSource
	{
		public string Alias { get; set; }
		public MetadataObject MetadataObject { get; set; }
		public List<DataSourceField> Fields { get; } = new List<DataSourceField>();
		public virtual string GetResultSQL() { return ""; }
	}

	public class DataSourceQuery : DataSource
	{
		public SubQuery Query { get; set; }
	}

	public class SQLExpressionItem
	{
		/// <summary>
		/// Returns an empty string here rather than the SQL of the expression.
		/// </summary>
		public string SimpleSQL(object builder) { return ""; }
	}

	public class SQLContext
	{
		public object SQLBuilderExpression { get; set; }
	}

	public class Link
	{
		public DataSource LeftDatasource { get; set; }
		public DataSource RightDatasource { get; set; }
		public LinkSideType LeftType { get; set; }
		public LinkSideType RightType { get; set; }
		public SQLExpressionItem LinkExpression { get; set; }
		public SQLContext SQLContext { get; set; }
	}

	public class FromClause
	{
		/// <summary>
		/// Both methods leave the list untouched here, unlike Active Query Builder, which fills it
		/// with the data sources or links it finds.
		/// </summary>
		public void GetDatasourceByClass(Type type, ArrayList result) { }
		public void GetLinksRecursive(ArrayList result) { }
	}

	public class MetadataTreeOptions
	{
		public int DatabaseImageIndex { get; set; }
		public ObjectsGroupingType GroupingType { get; set; }
		public ImageList ImageList { get; set; }
		public int ProceduresNodeImageIndex { get; set; }
		public string ProceduresNodeText { get; set; }
		public int SchemaImageIndex { get; set; }
		public ObjectsSortingType SortingType { get; set; }
		public string SynonymsNodeText { get; set; }
		public int SystemProceduresImageIndex { get; set; }
		public int SystemTablesImageIndex { get; set; }
		public int SystemViewsImageIndex { get; set; }
		public int TablesNodeImageIndex { get; set; }
		public string TablesNodeText { get; set; }
		public int TreeWidth { get; set; }
		public int UserProceduresImageIndex { get; set; }
		public int UserTablesImageIndex { get; set; }
		public int UserViewsImageIndex { get; set; }
		public int ViewsNodeImageIndex { get; set; }
		public string ViewsNodeText { get; set; }
	}

	public class QueryStructureTreeOptions
	{
		public int FieldImageIndex { get; set; }
		public int FieldsImageIndex { get; set; }
		public string FieldsNodeText { get; set; }
		public int FromImageIndex { get; set; }
		public string FromNodeText { get; set; }
		public int FromObjImageIndex { get; set; }
		public ImageList ImageList { get; set; }
		public int QueriesImageIndex { get; set; }
		public int TreeWidth { get; set; }
	}

	public class FieldListColumnOptions
	{
		public Color Color { get; set; }
		public Color PKColor { get; set; }
		public Image PKIcon { get; set; }
	}

	public class FieldListOptions
	{
		public FieldListColumnOptions DescriptionColumnOptions { get; } = new FieldListColumnOptions();
		public FieldListColumnOptions MarkColumnOptions { get; } = new FieldListColumnOptions();
		public FieldListColumnOptions NameColumnOptions { get; } = new FieldListColumnOptions();
		public FieldListColumnOptions TypeColumnOptions { get; } = new FieldListColumnOptions();
	}

	public class CriteriaListOptions
	{
		public Font CriteriaListFont { get; set; }
	}

	public class AddObjectFormOptions
	{
		public Size MinimumSize { get; set; }
	}

	public class QueryBuilder : UserControl
	{
		private string _sql = "";

		public event EventHandler SQLUpdated;
		public BaseMetadataProvider MetadataProvider { get; set; }
		public BaseSyntaxProvider SyntaxProvider { get; set; }
		public string Language { get; set; }
		public MetadataTreeOptions MetadataTreeOptions { get; } = new MetadataTreeOptions();
		public QueryStructureTreeOptions QueryStructureTreeOptions { get; } = new QueryStructureTreeOptions();
		public FieldListOptions FieldListOptions { get; } = new FieldListOptions();
		public CriteriaListOptions CriteriaListOptions { get; } = new CriteriaListOptions();
		public AddObjectFormOptions AddObjectFormOptions { get; } = new AddObjectFormOptions();
		public Color DiagramObjectColor { get; set; }
		public Color FocusedDiagramObjectColor { get; set; }
		public Font DiagramObjectFont { get; set; }
		public Font TreeFont { get; set; }
		public string SleepModeText { get; set; }
		public Size SnapSize { get; set; }
		public object ExpressionEditor { get; set; }
		public ParameterList Parameters { get; } = new ParameterList();
		public Query Query { get; } = new Query();
		public List<SubQuery> SubQueries { get; } = new List<SubQuery>();
		public object QueryStatistics { get { return null; } }
		public object QueryStructureTree { get { return null; } }

		/// <summary>Setting the text parses it (SQLError when it does not parse) and raises SQLUpdated.</summary>
		public string SQL
		{
			get { return _sql; }
			// The text is always parsed as T-SQL, whatever SyntaxProvider is set, whereas Active
			// Query Builder parses with the chosen syntax provider. Null counts as empty, and
			// blank text is not parsed at all. When parsing fails, nothing changes: the old text
			// and parameters stay, and SQLUpdated is not raised. On success, Parameters is rebuilt
			// from the @names found, with each name kept once regardless of case.
			set
			{
				var text = value ?? "";
				List<string> names = new List<string>();
				if (text.Trim().Length > 0)
				{
					var error = SqlText.Parse(text, out _, out names);
					if (error != null) throw new SQLError(error.Message + " (line " + error.Line + ", column " + error.Column + ")");
				}
				_sql = text;
				Parameters.Clear();
				Parameters.AddRange(names.Select(n => new Parameter(n)));
				SQLUpdated?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Does nothing here, where Active Query Builder reloads the metadata from its provider.
		/// </summary>
		public void RefreshMetadata() { }
		public void Clear() { SQL = ""; }
	}

	public class PlainTextSQLBuilder : Component
	{
		public PlainTextSQLBuilder() { }
		public PlainTextSQLBuilder(IContainer container) { container?.Add(this); }
		public QueryBuilder QueryBuilder { get; set; }
		public bool DynamicIndents { get; set; }
		public bool DynamicRightMargin { get; set; }
	}
}

namespace ActiveDatabaseSoftware.ExpressionEditor
{
	/// <summary>
	/// The colour properties are only stored, because this RichTextBox colours no syntax, unlike
	/// the editor it stands for.
	/// </summary>
	public class SqlTextEditor : RichTextBox
	{
		public ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder QueryBuilder { get; set; }
		public bool AcceptTabs { get { return AcceptsTab; } set { AcceptsTab = value; } }
		public Color CommentColor { get; set; }
		public Color FunctionColor { get; set; }
		public Color KeywordColor { get; set; }
		public Color NumberColor { get; set; }
		public Color StringColor { get; set; }
		public Color TextColor { get { return ForeColor; } set { ForeColor = value; } }
		public Color SelectionBackColor { get; set; }
		public Color SelectionTextColor { get; set; }
		public Color InactiveSelectionBackColor { get; set; }
		public Padding TextPadding { get; set; }
	}

	public class ExpressionEditor : Component
	{
		public ExpressionEditor() { }
		public ExpressionEditor(IContainer container) { container?.Add(this); }
		public ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder QueryBuilder { get; set; }
		public object ActiveUnionSubQuery { get; set; }
		public string Expression { get; set; }
		public Color BackColor { get; set; }
		public Color CommentColor { get; set; }
		public Color FunctionColor { get; set; }
		public Color KeywordColor { get; set; }
		public Color NumberColor { get; set; }
		public Color StringColor { get; set; }
		public Color TextColor { get; set; }
		public Color SelectionBackColor { get; set; }
		public Color SelectionTextColor { get; set; }
		public Color InactiveSelectionBackColor { get; set; }
		public Font TextEditorFont { get; set; }
		public FormStartPosition StartPosition { get; set; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}
}
