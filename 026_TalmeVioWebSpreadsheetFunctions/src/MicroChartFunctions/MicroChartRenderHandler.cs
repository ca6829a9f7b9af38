/*
 * Defines the cell formatting handed to a microchart renderer, and the delegate that returns a
 * bitmap along with in-cell formats.
 */
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	public struct MicroChartCellInfo
	{
		public float FontSize;
		public int BackgroundColor;
		public int FontColor;
		public int TextOrientation;
		public int ConditionalFontColor;
	}

	public delegate Bitmap MicroChartRenderHandler(MicroChartCellInfo cellInfo, bool resOnly, out InCellFormatterCollection formats);
}
