using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Excel.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// <summary>
	/// Our excel in cell chart extension needs to know about Excel objects.
	/// </summary>
	public class ExcelInCellChartFormulaBuilder : InCellChartFormulaBuilder
	{
		public ExcelInCellChartFormulaBuilder(WorkbookSet wbs)
		{
			ExcelColorToIndex = new Dictionary<Color, int>();
			ExcelIndexToColor = new Dictionary<int, Color>();

			System.Array excelColorArray;
			// The palette is read inside the safe-locale scope, which is closed before the values
			// are converted.
			using (ExcelSafeLocale.BeginSafeLocale())
				excelColorArray = (System.Array)((Microsoft.Office.Interop.Excel._Workbook)wbs.Application.ActiveWorkbook).Colors[System.Type.Missing];

			// Index is 1-56; 56 is derived by the length of the array - that's how excel colours work
			var i = 1;
			foreach (double o in excelColorArray)
			{
				var c = ColorTranslator.FromOle((int)o);
				// A repeated colour keeps its first, lowest index, while every index still maps
				// back to a colour. If slots 3 and 10 match, the colour maps to 3.
				if (!ExcelColorToIndex.ContainsKey(c))
					ExcelColorToIndex.Add(c, i);
				if (!ExcelIndexToColor.ContainsKey(i))
					ExcelIndexToColor.Add(i, c);
				i++;
			}
		}
	}
}
