/*
 * Excel-specific check for whether a cell holds a spark chart. It accepts only short, non-formula
 * text cells, then tests the range font and the fonts of the first and last few characters. Any
 * exception yields false.
 */
using TalmeVio.Data;

namespace TalmeVio.Excel.Controller
{
    public class FormulaController : TalmeVio.Controller.FormulaController
    {
        public FormulaController(DataEngine de, TalmeVio.Model.Workbook wb) : base(de, wb)
        {
        }

        public override bool IsSparkChartChartCell(TalmeVio.Model.Range targetRange)
        {
            try
            {
                var xlRange = (TalmeVio.Excel.Model.Range)targetRange;
                // Checks run cheapest first, and Excel's Characters collection used below is
                // 1-based.
                if (targetRange.Count > 100 || targetRange.HasFormula || targetRange.ValueType != TalmeVio.Model.CellValueTypes.Text) { return false; }

                if (IsFontFamilySparkChartFont(targetRange.FontFamily)) { return true; }

                var charCount = xlRange.ExcelRange.Characters[System.Type.Missing, System.Type.Missing].Count;
                for (int i = 1; i <= charCount && i <= 5; i++)
                {
                    if (IsFontFamilySparkChartFont(xlRange.ExcelRange.Characters[i, 1].Font.Name as string)) { return true; }
                }
                // The tail scan never starts below 6, so it cannot repeat the first five
                // characters: 8 characters scans 8, 7, 6; 20 characters scans 20 down to 16.
                var lastWorkingErrorCorrectionCharNumberStart = System.Math.Max(6, charCount - 4);//ensure that the start doesn't go into the keyCell range.
                for (int i = charCount; i >= 1 && i >= lastWorkingErrorCorrectionCharNumberStart; i--)
                {
                    if (IsFontFamilySparkChartFont(xlRange.ExcelRange.Characters[i, 1].Font.Name as string)) { return true; }
                }
            }
            catch { }

            return false;
        }
    }
}
