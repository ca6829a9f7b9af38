/*
 * Looks up the first or last cube comment for the calling cell, using the hierarchy members passed
 * in. It finds the caller's workbook model and runs guard checks that return early with a
 * book-unknown result, null while in-cell chart insertions are executing, or "#con!". Only then
 * does it split the members into row and column tuples for the workbook's query engine.
 */
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model.CubeComments;

using ExcelDna.Integration;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        #region Comment functions


        /// <summary>
        /// Return the text for either the last or first comment visible on the cell
        /// </summary>
        private static object XL3CubeComment_Impl(bool isLastComment, int connection, params object[] hiermems)
        {
            ExcelReference caller;
            string workbookName;
            string worksheetName;
            string formula;

            GetCallerInfo(out caller, out workbookName, out worksheetName, out formula);

            Workbook excelWorkbookModel = GetWorkbook(workbookName);

            if (excelWorkbookModel == null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, caller.ColumnFirst, caller.RowFirst);
            }

            if (excelWorkbookModel.InCellChartFormulae.InsertionsExecuting)
            {
                return null;
            }

            // The connection argument indexes Connections directly, and a null entry becomes text
            // rather than an exception.
            if (excelWorkbookModel.Connections[connection] == null)
            {                
                return "#con!";
            }

            string[] rowTuple;
            string[] colTuple;

            GetSlicerTuple(out rowTuple, out colTuple, hiermems);

            try
            {              
                CubeComment commentOut;

                string result;

                // Any nonzero return counts as a hit, and a null comment or null Text shows as an
                // empty string.
                if (excelWorkbookModel.QueryEngine.CubeCommentLookup(
                    GetCaller(formula, worksheetName, caller),
                    isLastComment,
                    connection,
                    rowTuple,
                    colTuple,
                    out commentOut) != 0)
                {
                    result = commentOut?.Text ?? "";
                }
                else
                {
                    // A zero return yields WorkingValue instead of comment text.
                    result = WorkingValue;
                }

                return result;
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
        }
        #endregion
    }
}
