/*
 * Holds a relational connection as its connection string only.
 */
namespace TalmeVio.BulkConnectionEditor
{
	public class RelationalConnectionDetails
	{
		public string? ConnectionString;
	}
}
