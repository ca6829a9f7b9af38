/*
 * Hidden Excel worksheet function that hands a watched range to writeback handling for either a
 * grid or a freestyle report, chosen by a type string and a Guid. It resolves the calling workbook
 * from caller info, finds the target object there, and passes the range to the matching
 * controller. Errors go to shared exception handling.
 */
namespace TalmeVio.Excel.Addin;

using System;
using ExcelDna.Integration;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;

public static partial class Functions
{
    [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, IsHidden = true)]
    public static object XL3Spy([ExcelArgument(Name = "Type", Description = "Type of the spy")] object strType, [ExcelArgument(Name = "Guid", Description = "Guid of the object to spy")] object strGuid, [ExcelArgument(Name = "Spy Area", Description = "Range to watch")] object addr1)
    {
        TalmeVio.Excel.Model.Workbook workbook = null;

        try
        {
            // Caller info supplies the sheet name and formula text used later to resolve the range
            // argument.
            GetCallerInfo(out var caller, out var workbookName, out var sheetName, out var formula);

            // Find out what the workbook is.
            workbook = GetWorkbook(workbookName);
            if (workbook == null)
            {
                return WorkingValue;
            }

            string type = GetStringParameter(strType);
            // A string that is not a valid Guid makes this constructor throw, so the call ends in
            // the catch block.
            var id = new Guid(GetStringParameter(strGuid));

            // Types matching neither case skip writeback and still return the summary text below.
            switch (type)
            {
                case "gridwriteback":
                    {
                        var grid = workbook.FindGrid(id);
                        if (grid == null)
                        {
                            return "XL3Spy - Grid not found";
                        }

                        // Index 2 is the zero-based position of the third argument, the spy range,
                        // read from the caller's formula.
                        var spyRange = GetParameterAsRange(2, sheetName, formula, workbook, "XL3Spy");
                        Core.GetGridController(workbook, grid).HandleRangeBasedWriteback(spyRange);
                        break;
                    }

                case "freestylewriteback":
                    {
                        var report = workbook.FindFreestyleReport(id);
                        if (report == null)
                        {
                            return "XL3Spy - Freestyle Report not found";
                        }

                        var spyRange = GetParameterAsRange(2, sheetName, formula, workbook, "XL3Spy");

                        FreestyleReportController controller = new(WorkbookSet.DataEngine, workbook, report);
                        controller.HandleRangeBasedWriteback(spyRange);
                        break;
                    }
            }

            // Return something fairly meaningful.
            return $"XL3Spy - {type} - {id.ToString()}";
        }
        catch (Exception err)
        {
            OnFunctionException(err);
            return FormulaExceptionThrown(err);
        }
        finally
        {
            // Runs after early returns and exceptions too; workbook stays null if the lookup
            // failed or was never reached.
            if (workbook != null)
            {
                workbook.IsCalculating = false;
            }
        }
    }
}
