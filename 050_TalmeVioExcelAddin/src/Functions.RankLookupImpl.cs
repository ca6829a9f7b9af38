/*
 * Resolves a spreadsheet rank-lookup formula to a single cell value. It identifies the calling
 * cell and its workbook, picks a data connection by index, reads the scalar arguments and builds a
 * slicer tuple from the trailing arguments. It then asks the workbook's query engine for a ranked
 * member and maps the result kind to the value returned to the cell.
 */
namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        private static object XL3RankLookup_Impl(
          object connection,
          object position,
          object topOrBottom,
          object maxCount,
          object measure,
          object rankHierarchy,
          object rankMembers,
          params object[] hiermems)
        {
            // The caller's cell reference serves both the unknown-workbook fallback and the caller
            // identity passed to the query engine.
            GetCallerInfo(out var reference, out var workbookName, out var sheetName, out var formula);
            TalmeVio.Excel.Model.Workbook workbook = GetWorkbook(workbookName);
            if (workbook == null)
                return HandleBookIsUnknown(workbookName, sheetName, reference.ColumnFirst, reference.RowFirst);
            // The connection argument is an integer index into the workbook's connections; a null
            // entry yields "#con!".
            TalmeVio.Data.Connection dataConnection = workbook.Connections[GetIntParameter(connection)];
            if (dataConnection == null)
                return "#con!";
            int rankIndex = GetIntParameter(position);
            int rankingType = GetIntParameter(topOrBottom);
            int rankCount = GetIntParameter(maxCount);
            string measureName = GetStringParameter(measure);
            string hierarchyName = GetStringParameter(rankHierarchy);
            string memberSet = GetStringParameter(rankMembers);
            // Trailing arguments are split into parallel hierarchy and member arrays.
            GetSlicerTuple(out string[] hierarchies, out string[] members, hiermems);
            try
            {
                string member;
                string error;
                switch (workbook.QueryEngine.GetRankMember(GetCaller(formula, sheetName, reference), dataConnection.Id, rankIndex, rankingType, rankCount, measureName, hierarchyName, memberSet, hierarchies, members, out member, out error))
                {
                    case SpreadsheetFunctions.RankingReturnTypes.MemberFound:
                        return member;
                    case SpreadsheetFunctions.RankingReturnTypes.NotEnoughMembers:
                        // Too few ranked members gives an empty string, so the cell shows blank
                        // rather than an error.
                        return string.Empty;
                    case SpreadsheetFunctions.RankingReturnTypes.Error:
                        return error;
                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
            catch (TalmeVio.Data.Access.MetadataException ex)
            {
                // Only metadata exceptions become a formula result; other exceptions propagate.
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
