namespace ActiveQueryBuilder.Core
{
	public class AutoSyntaxProvider { }
	public class BaseMetadataProvider { }
	public class BaseSyntaxProvider { }
	public class SQL2003SyntaxProvider { }
	public class MSSQLMetadataProvider { }
	public class MetadataContainer { }
	public class MetadataField { }
	public class MetadataForeignKey { }
	public enum MetadataForeignKeyCardinality { }
	public class MetadataItem { }
	public class MetadataList { }
	public class MetadataLoadingOptions { }
	public class MetadataNamespace { }
	public class MetadataObject { }
	public class MetadataStructure { }
	public class MetadataStructureItem { }
	public class MetadataStructureProvider { }
	public enum MetadataType { }
	public class SQLContext { }
	public class SQLQuery { }
	public class SQLFormattingOptions { }
	public class SQLGenerationOptions { }
	public class SQLParsingException { }
	public class ParameterList { }
	public class CPoint { }
	public enum ErrorCode { }
}
namespace ActiveQueryBuilder.Core.SelectQuery
{
	public class _SelectQueryPlaceholder { }
}
