/*
 * Holds a cube connection as server, database and cube name.
 */
namespace TalmeVio.BulkConnectionEditor
{
	public class CubeConnectionDetails
	{
		public string? Server;
		public string? Database;
		public string? Cube;
	}
}
