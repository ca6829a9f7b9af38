/*
 * Excel worksheet functions that find the calling cell's workbook and ask that workbook's query
 * engine for values. The ranked lookup reads the caller, picks a connection by index, converts
 * each argument, and splits the trailing hierarchy and member arguments into parallel arrays. It
 * then turns the engine's result kind into a number, blank text or a string. The active-cell
 * function reads its own cell's local-language formula, takes the first argument from it and asks
 * the engine for a grid value. Both functions return the unknown-book result when the calling
 * workbook is not found.
 */
using ExcelDna.Integration;
using System;
using System.ComponentModel;
using TalmeVio.SpreadsheetFunctions;
namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        private static object XL3ValueRankLookup_Impl(object connection, object position, object topOrBottom, object maxCount, object measure
            , object rankHierarchy, object rankMembers, params object[] hiermems)
        {
            // Get information
            GetCallerInfo(out ExcelReference caller, out string bookName, out string sheetName, out string formula);

            TalmeVio.Excel.Model.Workbook xlWorkbook = GetWorkbook(bookName);

            if (xlWorkbook == null)
            {
                return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
            }

            // The connection argument is an integer index into the workbook's connections, and a
            // null entry gives the text "#con!" instead of a value.
            TalmeVio.Data.Connection conn = xlWorkbook.Connections[GetIntParameter(connection)];

            if (conn == null)
            {
                return "#con!";
            }

            int rankIndex = GetIntParameter(position);
            int rankingType = GetIntParameter(topOrBottom);
            int rankCount = GetIntParameter(maxCount);
            string measureName = GetStringParameter(measure);
            string hierarchyName = GetStringParameter(rankHierarchy);
            string memberSet = GetStringParameter(rankMembers);

            // Split argument into pairs of dims and members
            GetSlicerTuple(out string[] dimArr, out string[] memArr, hiermems);

            // Only metadata exceptions are caught here, so any other failure from the engine goes
            // back to the caller.
            try
            {
                // Get the value
                switch (xlWorkbook.QueryEngine.GetRankValue(GetCaller(formula, sheetName, caller), conn.Id,
                    rankIndex, rankingType, rankCount, measureName, hierarchyName, memberSet, dimArr, memArr, out double? dValue, out string sValue))
                {
                    // Return error or result based on type
                    case RankingReturnTypes.MemberFound:
                        // A member can be found and still have no numeric value, and then the
                        // workbook's own null return value is used instead of zero.
                        if (dValue is null)
                        {
                            return GetNullReturnValue(xlWorkbook);
                        }

                        return dValue.Value;

                    case RankingReturnTypes.NotEnoughMembers:
                        // When there are too few members for the requested position, empty text is
                        // returned so the cell looks blank.
                        return string.Empty;

                    case RankingReturnTypes.String:
                        return sValue;

                    default:
                        // An unexpected result kind is thrown, and the metadata handler below does
                        // not catch it.
                        throw new InvalidEnumArgumentException();
                }
            }
            catch (TalmeVio.Data.Access.MetadataException e)
            {
                return FormulaExceptionThrown(e);
            }
        }

        #region --- XL3 Functions ---

        /// <summary>
        /// Returns whether this is running on the web
        /// </summary>
        /// <returns>False always (running in Excel)</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Returns true if running on the web and false if running in Excel")]
        public static object XL3IsWeb()
        {
            // The value is constant because this code runs inside desktop Excel.
            return false;
        }

        /// <summary>
        /// Returns the member uniquename from the specified qualifier or cell
        /// </summary>
        /// <param name="memaddr">Cell to return the member uniquename from</param>
        /// <returns>UniqueMember name</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Returns the member uniquename from the specified grid cell")]
        public static object XL3ActiveCellValue([ExcelArgument(Name = "Member", Description = "Cell to return member unique name from")] string memaddr)
        {
            // get formula from cell
            try
            {
                GetCallerInfo(out ExcelReference caller, out string bookName, out string sheetName, out string formula);

                // Get the the current book 
                TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
                }

                // The memaddr argument is never read; the caller's own formula text is fetched so
                // the reference can be parsed as it was written.
                string cellformula = book.Worksheets[sheetName].Cells[caller.RowFirst, caller.ColumnFirst].FormulaLocal;

                // Index 0 picks the first argument of the XL3ACTIVECELLVALUE call inside that
                // formula text.
                string cell = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(cellformula, "XL3ACTIVECELLVALUE", 0);
                double? result = book.QueryEngine.GetGridActiveCellValue(cell, sheetName);

                if (result != null)
                {
                    // The cast unwraps the nullable so that Excel gets a plain double.
                    return (double)result;
                }

                // When there is no value, ExcelEmpty is returned, and the cell then shows as
                // empty.
                return ExcelEmpty.Value;
            }
            catch (Exception ex)
            {
                // Every exception is reported through OnFunctionException before it becomes a
                // formula error result.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }
        #endregion
    }
}
