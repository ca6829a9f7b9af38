using System;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.SpreadsheetFunctions
{
	/// <summary>
	/// Provides interface to functions used in spreadsheet operations
	/// </summary>
	public interface IQueryClient
	{
		/// <summary>
		/// Raised when a formula throws an exception
		/// </summary>
		event EventHandler<EventArgs<Exception>> FormulaException;

		/// <summary>
		/// Clear the cached data
		/// </summary>
		void ClearMetadata();

		/// <summary>
		/// Clear the cached data
		/// </summary>
		void ClearMetadata(Connection Conn);

		/// <summary>
		/// Clears all caches and registers the calculation, including Adhoc calculations of Conn
		/// Is used to register hidden calculations which may be used if a sheet or query is protected
		/// </summary>
		void RegisterCalculations(Report rep);


		/// <summary>
		/// Get unique name from caption with use of cache
		/// </summary>
		string CaptionToUniqueName(Connection Conn, string Hierarchy, string Member);

		/// <summary>
		/// Attempt to resolve a Hierarchy and Member from a sheetName, row, column and value of a cell in a pivot
		/// </summary>
		bool TryGetFormulaMember(string sheetName, Point pt, object cellValue, out string member, string hierUn = null);


		/// <summary>
		/// Convert an XLFORMULA member to MembersTree member array.
		/// </summary>
		bool TryGetWithMember(Connection Conn, string Member, out string[] Members);

		/// <summary>
		/// Converts the format used in XLFORMULA MEMBER to MembersTree members.
		/// Should be the inverse of ConvertMembers
		/// </summary>
		string[][] ConvertFormulaWithMembers(Connection conn, string[] members);

		/// <summary>
		/// Attempt to resolve a Link from a sheetName, row and column
		/// </summary>
		bool TryGetLink(string sheetName, int column, int row, out Link link);

		/// <summary>
		/// Gets the hierarchies used in pivots as displayed to user
		/// </summary>
		IEnumerable<string> GetUsedHierarchies(TalmeVio.Data.Connection Conn);

		/// <summary>
		/// Gets the members used in pivots as displayed to user
		/// </summary>
		IEnumerable<string> GetUsedMembers(TalmeVio.Data.Connection Conn);

		/// <summary>
		/// Gets the UN used in pivots for the hierarchies from the captions extracted.
		/// </summary>
		string[] GetHierarchyUniqueNames(Data.Connection conn, string[] Hierarchies);

		/// <summary>
		/// Attempt to resolve a navigation
		/// </summary>
		MemberInfo GetMemberNavigate(Connection Conn, string hierarchy, string item, string navigateType, int? offset, string[] tuple);
	}
}
