/*
 * Applies client-side edits of chart and map placement to the active web sheet. Both methods split
 * their input into entries on character code 1 and into fields on code 2. They then write the
 * parsed values onto the matching object.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using SpreadsheetGear;
using TalmeVio.Collections;
using System.Globalization;
using TalmeVio.View;
using SpreadsheetGear.Charts;
using TalmeVio.Model.Shapes;
using SpreadsheetGear.Shapes;
using TalmeVio.View.Treemaps;
using TalmeVio.Data;
using MapObject = TalmeVio.Model.Map;

namespace TalmeVio.Web.Mvc.View
{
	public class RendererCommon : RendererCommonWS
	{
		/// <summary>
		/// Each entry holds chart index, left, top, width and height in pixels, and each pixel
		/// value is divided by PointToPixelRatio to store points, so left 150 with ratio 2 becomes
		/// 75. An empty field leaves its property unchanged, and left and top are only set
		/// together.
		/// </summary>
		public void UpdateChartProps(string ChartProps)
		{
			if (string.IsNullOrEmpty(ChartProps)) return;

			string[] chartProps = ChartProps.Split(Convert.ToChar(1));
			int chartIndex;
			foreach (string s in chartProps)
			{
				string[] cellValue = s.Split(Convert.ToChar(2));
				chartIndex = Convert.ToInt32(cellValue[0]);

				//NOTE: cellValue[0] is the Chart Index in the current sheet.
				if (Book.ActiveWorksheet == null) break;
				// A missing sheet, an out-of-range index or a null chart stops processing of all
				// remaining entries, not just this one.
				if (Book.ActiveWebSheet.Charts.Count <= chartIndex) break;
				if (Book.ActiveWebSheet.Charts[chartIndex] == null) break;

				//NOTE: Get the Clicked Chart in the Current Sheet
				Model.WebChart webChart = Book.ActiveWebSheet.Charts[chartIndex];

				if (cellValue[1].Length > 0 && cellValue[2].Length > 0)
				{
					webChart.Left = Convert.ToSingle(cellValue[1], CultureInfo.InvariantCulture) / Book.WindowInfo.PointToPixelRatio;
					webChart.Top = Convert.ToSingle(cellValue[2], CultureInfo.InvariantCulture) / Book.WindowInfo.PointToPixelRatio;
				}
				if (cellValue[3].Length > 0)
				{
					webChart.Width = Convert.ToSingle(cellValue[3], CultureInfo.InvariantCulture) / Book.WindowInfo.PointToPixelRatio;
				}
				if (cellValue[4].Length > 0)
				{
					webChart.Height = Convert.ToSingle(cellValue[4], CultureInfo.InvariantCulture) / Book.WindowInfo.PointToPixelRatio;
				}
				webChart.UpdateBoundingRectangle();
			}
		}


		/// <summary>
		/// Each entry holds a map Guid, latitude, longitude, zoom and a map-type number cast to the
		/// enum; an entry whose Guid yields no map is skipped.
		/// </summary>
		public void UpdateMapProps(string MapProps)
		{
			if (string.IsNullOrEmpty(MapProps)) return;

			string[] MapProp = MapProps.Split(Convert.ToChar(1));

			foreach (string mp in MapProp)
			{
				string[] mapValue = mp.Split(Convert.ToChar(2));
				var id = new Guid(mapValue[0]);
				MapObject map = Book.ActiveWebSheet.Maps[id];

				if (map != null)
				{
					map.Center = new MapObject.LatLng((float)double.Parse(mapValue[1], CultureInfo.InvariantCulture),
						(float)double.Parse(mapValue[2], CultureInfo.InvariantCulture));
					map.Zoom = Convert.ToInt32(mapValue[3]);
					map.MapType = (MapObject.MapTypes)Convert.ToInt32(mapValue[4]);
				}
			}
		}
	}
}
