/*
 * Works out where a floating object should be drawn by shifting its top-left corner by the gap
 * between the sheet's own column and row sizes and SpreadsheetGear's cell sizes. If anything
 * throws, the object's unadjusted bounds are returned.
 */
using SpreadsheetGear;
using System.Drawing;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View
{
	public class ImageRendererBase
	{
		#region Protected Methods
		protected RectangleF AdjustFloatingObjectForSSG(WebSheet ws, IFloatingWebObject obj)
		{
			try
			{
				IWorksheet sheet = ws.Worksheet;
				float WidthTotal = 0;
				float HeightTotal = 0;
				float ObjLeft = obj.Left;
				float ObjTop = obj.Top;


				// Count columns
				int i = 0;
				// Sums sheet column widths from column 0 until they reach the object's left edge,
				// adding each column's SpreadsheetGear width minus its sheet width. E.g. Left 100
				// with two columns of sheet width 60 and cell width 64 gives 100 + 4 + 4 = 108.
				while (WidthTotal < obj.Left)
				{
					IRange cell = sheet.Cells[0, i];
					float width = ws.ColumnWidth(cell);
					WidthTotal += width;
					ObjLeft += (float)(cell.Width - width);
					i++;
				}

				// Count rows
				int j = 0;
				while (HeightTotal < obj.Top)
				{
					IRange cell = sheet.Cells[j, 0];
					float height = ws.RowHeight(cell);
					HeightTotal += height;
					ObjTop += (float)(cell.Height - height);
					j++;
				}

				// Only the position is adjusted; width and height are kept as they are.
				return new RectangleF(ObjLeft, ObjTop, obj.Width, obj.Height);
			}
			catch
			{
				return new RectangleF(obj.Left, obj.Top, obj.Width, obj.Height);
			}
		}
		#endregion
	}
	
}
