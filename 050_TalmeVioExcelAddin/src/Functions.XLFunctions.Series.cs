/*
 * Computes a time data series for the worksheet cell that calls it. It finds the caller's workbook
 * and sheet, resolves the numbered connection, and splits the trailing hiermems arguments into
 * hierarchy and member arrays. It then asks the workbook's query engine for the series and passes
 * its result, fact list and value to GetLookupArrayReturnValue. An unknown workbook, a missing
 * connection and metadata errors each give their own error result. Null is returned while in-cell
 * chart insertions are executing.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using static TalmeVio.Excel.Addin.Functions;

namespace TalmeVio.Excel.Addin {
    public static partial class Functions {
        private static object XL3DataSeries_Impl(int connection,
            string timeHierarchy,
            object periodMember,
            int periodCount,
            string measure,
            params object[] hiermems) {
            ExcelDna.Integration.ExcelReference caller;
            string bookName, selectorStuff, sheetName;
            GetCallerInfo(out caller, out bookName, out sheetName, out selectorStuff);
            var workbook = GetWorkbook(bookName);

            if (workbook == null) {
                return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
            }

            if (workbook.InCellChartFormulae.InsertionsExecuting) {
                return null;
            }

            var dataConnection = workbook.Connections[connection];
            if (dataConnection == null) {
                return "#con!";
            }

            var period = GetStringParameter(periodMember);

            GetSlicerTuple(out string[] hierarchyList, out string[] memberList, hiermems);

            try {
                // GetCaller builds the caller identity from the sheet and selector text produced
                // by GetCallerInfo.
                var retval = workbook.QueryEngine.TimeDataSeries(GetCaller(selectorStuff, sheetName, caller),
                    dataConnection.Id,
                    timeHierarchy,
                    period,
                    periodCount,
                    measure,
                    hierarchyList,
                    memberList,
                    out var factList,
                    out var value);


                return GetLookupArrayReturnValue(retval, factList, value, workbook);
            }
            catch (MetadataException ex) {
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
