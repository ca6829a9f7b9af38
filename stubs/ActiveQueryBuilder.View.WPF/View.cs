namespace ActiveQueryBuilder.View
{
	public class MetadataDragObject { }
}
namespace ActiveQueryBuilder.View.WPF
{
	public class QueryBuilder { }
}
namespace ActiveQueryBuilder.View.WPF.ExpressionEditor
{
	public class SqlTextEditor { }
}
