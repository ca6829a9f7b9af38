namespace ActiveDatabaseSoftware.ActiveQueryBuilder
{
	public class QueryBuilder { }
	public class PlainTextSQLBuilder { }
	public enum ObjectsGroupingType { }
	public enum ObjectsSortingType { }
	public class ParameterList { }
	public class BaseSyntaxProvider { }
	public class MSAccessSyntaxProvider { }
	public class MSSQLSyntaxProvider { }
	public class MySQLSyntaxProvider { }
	public class OracleSyntaxProvider { }
	public class PostgreSQLSyntaxProvider { }
	public class UniversalSyntaxProvider { }
	public class BaseMetadataProvider { }
	public class ODBCMetadataProvider { }
	public class OLEDBMetadataProvider { }
	public class PostgreSQLMetadataProvider { }
	public class DataSource { }
	public class DataSourceQuery { }
	public class Query { }
	public class QueryBase { }
	public class SubQuery { }
	public class UnionGroup { }
	public class UnionSubQuery { }
	public class SQLError { }
	public class Link { }
	public enum LinkSideType { }
}
namespace ActiveDatabaseSoftware.ExpressionEditor
{
	public class ExpressionEditor { }
	public class SqlTextEditor { }
}
