using ExcelDna.Integration;
using System;
using System.Runtime.InteropServices;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using ExcelError = ExcelDna.Integration.ExcelError;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// Provides a class of Excel functions
	/// </summary>
	/// <remarks>These functions can be used by Excel workbooks to create dynamic links to cube objects</remarks>
	public static partial class Functions
	{
		/// <summary>
		/// Run a set expression against a connection with the given parameters
		/// </summary>
		/// <param name="connection">The connection number to use</param>
		/// <param name="setExpression">The set expression to execute</param>
		/// <param name="position">The position of the member to return</param>
		/// <param name="format">The value, name or custom format string of member to return</param>
		/// <param name="hiermems">Members to use in the slicer tuple</param>
		/// <returns>The member from the given set</returns>
		static object XL3SetLookup_Impl(int connection, object setExpression, object position, object format, params object[] hiermems)
		{
			ExcelReference callerRef;
			string workbookName, workSheetName, callerFormula;
			// The calling cell identifies the workbook and sheet. This information is also needed
			// later to tag the query with its caller.
			GetCallerInfo(out callerRef, out workbookName, out workSheetName, out callerFormula);
			Workbook workBook = GetWorkbook(workbookName);
			if (workBook == null)
			{
				// The calling cell's column and row are passed so the unknown-book case can be
				// handled for that specific cell.
				return HandleBookIsUnknown(workbookName, workSheetName, callerRef.ColumnFirst, callerRef.RowFirst);
			}

			string sExpression = GetStringParameter(setExpression);
			// The connection index is checked before querying. An unknown index yields the text
			// "#con!" rather than an Excel error value.
			if (workBook.Connections[connection] == null)
			{
				return "#con!";
			}

			// Get the position
			int nPosition = GetOptionalIntParameter(position, 1);
			// Position is read before the range check, so an omitted position becomes 1 and passes
			// the check.
			int nFormat = GetOptionalIntParameter(format, 0);

			// Parameters are done in a odd order since the position is optional but must come first
			if (nPosition <= 0)
			{
				// Only positions of 1 or more are accepted. For example, 0 or -3 produce #VALUE!
				// before any query runs.
				return ExcelError.ExcelErrorValue;
			}

			// Backwards compatibility - member position in functions is 1-based, in the query engine it is 0-based
			nPosition--;

			string errorMessage;
			string[] hierarchies;
			string[] memberNames;

			// Trailing hierarchy/member pairs are split into parallel arrays that form the slicer
			// tuple for the set query.
			GetSlicerTuple(out hierarchies, out memberNames, hiermems);

			string result;
			// The caller is passed along with the query. The engine returns true with the member
			// text, or false with an error message.
			if (workBook.QueryEngine.GetMdxSetLookup(GetCaller(callerFormula, workSheetName, callerRef), connection, sExpression, nPosition, nFormat, hierarchies, memberNames, out result, out errorMessage))
			{
				return result;
			}

			// On failure the engine's error message is returned as text, so the cell shows the
			// message rather than an Excel error value.
			return errorMessage;
		}

		/// <summary>
		/// Returns a value of the nth child of a parent member
		/// </summary>
		/// <param name="connection">The connection number</param>
		/// <param name="position">the position of the member in the list of children</param>
		/// <param name="hierarchy">the fully qualified hierarchy uniquename</param>
		/// <param name="member">the fully qualified member uniquename</param>
		/// <param name="format">the format to use to return the member value</param>
		/// <returns>The value of the nth child of the parent member</returns>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "CubeTools", Description = "Return the Nth child of the specified member") ]
		public static object XL3MemberChildLookup([ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection, [ExcelArgument(Name = "Position", Description = "The child number to return")] int position, [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy, [ExcelArgument(Name = "Member", Description = "Member uniquename")] object member, [ExcelArgument(Name = "Obsolete", Description = "Do not use - provided for backward compatibility")][Optional] object format)
		{
			try 
			{
				ExcelReference callerRef;
				string workbookName, workSheetName, callerFormula;
				GetCallerInfo(out callerRef, out workbookName, out workSheetName, out callerFormula);

				Workbook workBook = GetWorkbook(workbookName);
				if (workBook == null)
				{
					return HandleBookIsUnknown(workbookName, workSheetName, callerRef.ColumnFirst, callerRef.RowFirst);
				}

				if (workBook.Connections[connection] == null)
				{
					return "#con!";
				}

				// Backwards compatibility - member position in functions is 1-based, in the query engine it is 0-based
				position--;

				string parentMember = GetStringParameter(member);
				// The member argument is an object so a cell reference or a literal can be passed.
				// Hierarchy is already typed as a string.
				return workBook.QueryEngine.GetMemberChild(connection, position, hierarchy, parentMember, 0, GetCaller(callerFormula, workSheetName, callerRef));
			}
			catch (Exception exc)
			{
				OnFunctionException(exc);

				// Exceptions are returned as formula text instead of propagating into Excel.
				return FormulaExceptionThrown(exc);
			}
		}

		/// <summary>
		/// Returns the value of the nth member of a level
		/// </summary>
		/// <param name="connection">The connection number</param>
		/// <param name="position">the position of the member in the list of children</param>
		/// <param name="hierarchy">the fully qualified hierarchy uniquename</param>
		/// <param name="level">the fully qualified level uniquename</param>
		/// <param name="format">the format to use to return the member value</param>
		/// <returns>The value of the nth member of the given level in the given hierarchy</returns>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "CubeTools", Description = "Return the Nth child of the specified member") ]
		public static object XL3MemberLevelLookup([ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection, [ExcelArgument(Name = "Position", Description = "The child number to return")] int position, [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy, [ExcelArgument(Name = "Level", Description = "Level uniquename")] string level, [ExcelArgument(Name = "Obsolete", Description = "Do not use - provided for backward compatibility")][Optional] object format)
		{
			try
			{
				ExcelReference callerRef;
				string workbookName, workSheetName, callerFormula;
				GetCallerInfo(out callerRef, out workbookName, out workSheetName, out callerFormula);

				Workbook workBook = GetWorkbook(workbookName);
				if (workBook == null)
				{
					return HandleBookIsUnknown(workbookName, workSheetName, callerRef.ColumnFirst, callerRef.RowFirst);
				}

				if (workBook.Connections[connection] == null)
				{
					return "#con!";
				}

				// Backwards compatibility - member position in functions is 1-based, in the query engine it is 0-based
				position--;

				return workBook.QueryEngine.GetMemberLevel(connection, position, hierarchy, level, 0, GetCaller(callerFormula, workSheetName, callerRef));
			}
			catch (Exception exc)
			{
				OnFunctionException(exc);

				return FormulaExceptionThrown(exc);
			}
		}

		/// <summary>
		/// Returns the value of a member given position coordinates within an MDX statement
		/// </summary>
		/// <param name="oConnectionID">Connection ID for the query to occur against. Must be non-null and non-empty.</param>
		/// <param name="mdxExpression">The MDX statement to use to query, e.g. SELECT {[Accounts].[Name].Members} ON COLUMNS FROM {[Sales]}.</param>
		/// <param name="axis">The number of the axis to obtain the member from, or NULL, indicating the first axis should be used.</param>
		/// <param name="hierarchy">The number of the hierarchy on the axis to obtain the member from, or NULL, indicating the first hierarchy should be used.</param>
		/// <param name="position">The number of the member on the hierarchy to use, or NULL, indicating the first member should be used.</param>
		/// <param name="format">The MemberFormatMode for how the member value is returned, or NULL, indicating the default 'values' format.</param>
		/// <returns>The value of the member.</returns>	
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "CubeTools", Description = "Returns the member of a specified position of an MDX statement") ]
		public static object XL3MdxMemberLookup([ExcelArgument(Name = "Connection", Description = "Connection to use")] object oConnectionID, [ExcelArgument(Name = "Expression", Description = "The MDX expression to run")] object mdxExpression,
			[ExcelArgument(Name = "Axis (Optional)", Description = "The number of the axis to obtain the member from")][Optional] object axis,
			[ExcelArgument(Name = "Hierarchy (Optional)", Description = "The number of the hierarchy on the axis to obtain the member from")][Optional] object hierarchy,
			[ExcelArgument(Name = "Position (Optional)", Description = "The number of the member on the hierarchy to use")][Optional] object position,
			[ExcelArgument(Name = "Format (Optional)", Description = "The format to use for the returned member")][Optional] object format)
		{
			try
			{
				ExcelReference callerRef;
				string workbookName, workSheetName, callerFormula;
				GetCallerInfo(out callerRef, out workbookName, out workSheetName, out callerFormula);

				Workbook workBook = GetWorkbook(workbookName);
				if (workBook == null)
				{
					return HandleBookIsUnknown(workbookName, workSheetName, callerRef.ColumnFirst, callerRef.RowFirst);
				}

				string sExpression = GetStringParameter(mdxExpression);
				// The connection arrives as an object so it can be converted from whatever the
				// cell holds. The other lookups take it already as an int.
				int nConnectionID = GetIntParameter(oConnectionID);

				if (workBook.Connections[nConnectionID] == null)
				{
					return "#con!";
				}

				int? iAxis = GetOptionalIntParameter(axis);
				int? iHierarchy = GetOptionalIntParameter(hierarchy);
				int? iPosition = GetOptionalIntParameter(position);
				int? iFormat = GetOptionalIntParameter(format);

				// A null optional value means the argument was omitted and falls back to 1. An
				// explicit value, including 0, is used as given.
				int ax = iAxis == null ? 1 : iAxis.Value;
				int hy = iHierarchy == null ? 1 : iHierarchy.Value;
				int ps = iPosition == null ? 1 : iPosition.Value;
				// Format defaults to 0, which is the same default that XL3SetLookup_Impl uses.
				int fm = iFormat == null ? 0 : iFormat.Value;

				// Backwards compatibility - member position in functions is 1-based, in the query engine it is 0-based
				ax--;
				hy--;
				// Axis, hierarchy and position are each 1-based for the caller and shifted to
				// 0-based together, so omitting all three asks for the first member of the first
				// hierarchy on the first axis (0, 0, 0). Zero or negative inputs are passed on as
				// -1 or lower, since no range check happens here.
				ps--;

				string result, errorMessage;
				if (workBook.QueryEngine.GetMdxMemberLookup(nConnectionID, sExpression, ax, hy, ps, fm, GetCaller(callerFormula, workSheetName, callerRef), out result, out errorMessage))
				{
					// A successful lookup with a null result is returned as an empty string, so
					// the cell shows blank text.
					return result == null ? "" : result;
				}
				return errorMessage;
			}
			catch (MetadataException metaExc)
			{
				// Metadata exceptions are turned into formula text without calling
				// OnFunctionException. Every other exception type goes through that hook first.
				return FormulaExceptionThrown(metaExc);
			}
			catch (Exception exc)
			{
				OnFunctionException(exc);

				return FormulaExceptionThrown(exc);
			}
		}
	}
}
