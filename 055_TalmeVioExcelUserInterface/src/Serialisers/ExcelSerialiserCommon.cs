/*
 * Decides whether serialising an embedded object in place would land on non-empty cells outside
 * the area it occupied at its last serialisation. It offsets the new and previous title, filter
 * and data areas by the object's position. Each set becomes a comma-joined range text through
 * GetRangeDef, and the sheet evaluates CountA on the new set and on its intersection with the old
 * one.
 */
using System;
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
  internal static class ExcelSerialiserCommon
  {
    internal static bool WillOverwriteOccur(IEmbeddedObject obj, Excel.Model.Worksheet sheet)
    {
      bool overwritePossible = false;
      // When rows or columns shift, the check is skipped and false is returned.
      if ((obj.ShiftColumns == ShiftCells.NoShift) && (obj.ShiftRows == ShiftCells.NoShift))
      {
        Point offset = obj.Position;

        TalmeVio.Model.SerialisationInfo info = obj.GetSerialiseInfo();
        System.Drawing.Rectangle titleArea = info.TitleArea;
        titleArea.Offset(offset);

        System.Drawing.Rectangle filterArea = info.FilterArea;
        filterArea.Offset(offset);

        System.Drawing.Rectangle dataArea = info.DataOuterArea;
        dataArea.Offset(offset);

        // Filter and data areas are passed through ChectRectangleFitsOnSheet before becoming
        // ranges, and a title area with zero width or height becomes a null range that GetRangeDef
        // leaves out.
        filterArea = sheet.ChectRectangleFitsOnSheet(filterArea);
        dataArea = sheet.ChectRectangleFitsOnSheet(dataArea);

        TalmeVio.Model.Range titleRange = (titleArea.Width == 0 || titleArea.Height == 0) ? null : sheet.Cells[titleArea];
        TalmeVio.Model.Range filterArea2 = sheet.Cells[filterArea];
        TalmeVio.Model.Range dataArea2 = sheet.Cells[dataArea];

        string newRange = ExcelSerialiserCommon.GetRangeDef(titleRange, filterArea2, dataArea2);

        // The same steps run on LastSerialiseInfo, offset by the current Position, to describe
        // where the previous output sits.
        System.Drawing.Rectangle titleAreaLast = obj.LastSerialiseInfo.TitleArea;
        titleAreaLast.Offset(offset);

        System.Drawing.Rectangle filterAreaLast = obj.LastSerialiseInfo.FilterArea;
        filterAreaLast.Offset(offset);

        System.Drawing.Rectangle dataAreaLast = obj.LastSerialiseInfo.DataOuterArea;
        dataAreaLast.Offset(offset);

        filterAreaLast = sheet.ChectRectangleFitsOnSheet(filterAreaLast);
        dataAreaLast = sheet.ChectRectangleFitsOnSheet(dataAreaLast);

        TalmeVio.Model.Range titleRangeLast = (titleAreaLast.Width == 0 || titleAreaLast.Height == 0) ? null : sheet.Cells[titleAreaLast];
        TalmeVio.Model.Range filterAreaLast2 = sheet.Cells[filterAreaLast];
        TalmeVio.Model.Range dataAreaLast2 = sheet.Cells[dataAreaLast];

        string oldRange = ExcelSerialiserCommon.GetRangeDef(titleRangeLast, filterAreaLast2, dataAreaLast2);

        int countNewRange = 0;
        try
        {
          countNewRange = string.IsNullOrEmpty(newRange) ? 0 : (int)(double)sheet.EvaluateValue("CountA(" + newRange + ")");
        }
        catch
        {
          //This has failed in the past - occassional - try one more time in case it was a transient issue
          countNewRange = string.IsNullOrEmpty(newRange) ? 0 : (int)(double)sheet.EvaluateValue("CountA(" + newRange + ")");
        }
        // The space between the two bracketed unions is Excel's intersection operator, so this
        // counts non-empty cells lying in both the new and the old areas; with either definition
        // empty it is 0.
        int countOverlap = (!string.IsNullOrEmpty(oldRange) && !string.IsNullOrEmpty(newRange)) ? (int)(double)sheet.EvaluateValue("CountA((" + newRange + ") (" + oldRange + "))") : 0;

        // Example: 5 non-empty cells in the new area, 3 of them also inside the old area, gives 5
        // > 3, so two cells outside the last output would be written over.
        overwritePossible = countNewRange > countOverlap;
      }
      return overwritePossible;
    }

    /// <summary>
    /// Joins the address of each non-null range with commas to form a union usable inside CountA;
    /// three ranges with the middle one null give two addresses and one comma, and all-null input
    /// gives an empty string.
    /// </summary>
    private static string GetRangeDef(params TalmeVio.Model.Range[] ranges)
    {
      string ret = "";
      string delim = "";
      foreach (TalmeVio.Model.Range range in ranges)
      {
        if (range != null)
        {
          ret += delim + range.GetAddress(true, true);
          delim = ",";
        }
      }
      return ret;
    }

    internal static int MaxTextLength { get { return 32766; } }
  }
}
