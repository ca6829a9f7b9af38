namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// Resolves a rank lookup for the calling cell: the member's unique name, an empty string
        /// for no result, or the engine's error text; metadata failures become a formula error
        /// value.
        /// </summary>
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
            GetCallerInfo(out var reference, out var workbookName, out var sheetName, out var bookId);
            TalmeVio.Excel.Model.Workbook workbook = GetWorkbook(workbookName);
            // An unknown workbook is handled here, before any parameter is read.
            if (workbook == null)
                return HandleBookIsUnknown(workbookName, sheetName, reference.ColumnFirst, reference.RowFirst);
            // The connection argument is an index into the workbook's connections, not a name.
            TalmeVio.Data.Connection connection1 = workbook.Connections[GetIntParameter(connection)];
            if (connection1 == null)
                return "#con!";
            int intParameter1 = GetIntParameter(position);
            int intParameter2 = GetIntParameter(topOrBottom);
            int intParameter3 = GetIntParameter(maxCount);
            string stringParameter1 = GetStringParameter(measure);
            string stringParameter2 = GetStringParameter(rankHierarchy);
            string stringParameter3 = GetStringParameter(rankMembers);
            GetSlicerTuple(out string[] tuple1, out string[] tuple2, hiermems);
            try
            {
                string member;
                string error;
                // The caller is passed so the engine can tie the result to this cell.
                switch (workbook.QueryEngine.GetRankMember(GetCaller(bookId, sheetName, reference), connection1.Id, intParameter1, intParameter2, intParameter3, stringParameter1, stringParameter2, stringParameter3, tuple1, tuple2, out member, out error))
                {
                    case SpreadsheetFunctions.RankingReturnTypes.MemberFound:
                        return member;
                    case SpreadsheetFunctions.RankingReturnTypes.NotEnoughMembers:
                        return string.Empty;
                    case SpreadsheetFunctions.RankingReturnTypes.Error:
                        return error;
                    default:
                        // Any result kind outside the three handled ones is not a valid engine
                        // result.
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
            catch (TalmeVio.Data.Access.MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
