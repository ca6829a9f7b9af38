/*
 * Resolves hierarchy names against a connection, one at a time or as arrays, for query building
 * and validation.
 */
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions
{
	public interface IHierarchyNameFixer
	{
		string[] GetHierarchyUniqueNames(Connection conn, string[] Hierarchies);
		string FixHierName(Connection conn, string hierarchy);
		string[] FixHierNames(Connection conn, string[] hierarchies);
	}
}
