/*
 * Extends ITableQuery with a read-only ParameterCollection property.
 */
namespace TalmeVio.Data.Relational
{
    public interface ITableQueryWithParameters : ITableQuery
	{
		ParameterCollection Parameters { get; }
	}
}
