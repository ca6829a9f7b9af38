namespace TalmeVio.Excel.Addin
{
    using System.Linq;
    using ExcelDna.Integration;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Excel.Model;

    [ExcelFunctionProvider]
    public static partial class Functions
    {
        /// <summary>
        /// Method that works out which worksheet and cell a function is being called from and passes the appropriate parameters back to the workhorse function.
        /// </summary>
        private static object XL3MemberFromLookup_Impl(int connection, string resultHierarchy, params object[] hiermems)
        {
            GetCallerInfo(out var caller, out var bookName, out var sheetname, out var formula);

            Workbook workbook = GetWorkbook(bookName);

            if (workbook == null)
            {
                return HandleBookIsUnknown(bookName, sheetname, caller.ColumnFirst, caller.RowFirst);
            }

            // Formulas recalculated while in-cell chart insertions run must not execute, so the
            // cell gets null instead of a value.
            if (workbook.InCellChartFormulae.InsertionsExecuting)
            {
                return null; // We are steering in an Incell chart, formulas must not execute now.
            }

            // An unknown connection index yields the text "#con!" rather than an exception, since
            // errors come back as cell text.
            if (workbook.Connections[connection] == null)
            {
                return "#con!";
            }

            // Splits the hierarchy filter arguments into parallel lists of dimension names and
            // member names for the lookup.
            GetSlicerTuple(out string[] slicerDimNames, out string[] slicerMemberNames, hiermems);

            try
            {
                return workbook.QueryEngine.GetMemberFromLookup(
                    GetCaller(formula, sheetname, caller),
                    connection,
                    resultHierarchy,
                    slicerDimNames,
                    slicerMemberNames);
            }
            catch (MetadataException e)
            {
                return FormulaExceptionThrown(e);
            }

        }

    }

}
