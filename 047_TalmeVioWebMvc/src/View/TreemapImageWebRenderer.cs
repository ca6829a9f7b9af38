/*
 * Prepares a treemap renderer from a web treemap's cached layout. It copies rectangles, numeric
 * columns and min/max values, optionally recomputes them for the drilled path, and sizes the
 * output for screen or print.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Treemaps;
using TalmeVio.Web.Mvc.Model;
using MortImageRenderer = TalmeVio.View.Treemaps.TreemapImageRenderer;
using WebWorkbook = TalmeVio.Web.Mvc.Model.WebBook;
using WebTreemap = TalmeVio.Web.Mvc.Model.Treemap;

namespace TalmeVio.Web.Mvc.View
{
	public class TreemapImageWebRenderer : MortImageRenderer
	{
		public bool TreemapRendered
		{ get; set; }

		public TreemapImageWebRenderer(WebWorkbook book, TalmeVio.Model.Treemap tm, bool forPrinting, bool recalcSize = false)
		{
			TreemapBuilder TMB = new TreemapBuilder(book, tm);

			WebTreemap wtm = (WebTreemap)tm;
			List<TreemapValue> rectangles = wtm.Rectangles;
			List<TalmeVio.Data.Access.RowsetColumn> lst = wtm.NumericColumns;
			List<MinMax> minMax = wtm.MinMaxs;
			// Without cached rectangles nothing else is set and TreemapRendered is false, so
			// callers must check it before rendering.
			if (rectangles == null)
			{
				TreemapRendered = false;
				return;
			}

			//Need to calculate the size again if the path was drilled and the file saved in hub.
			if (recalcSize || (tm.DataSourceType != DataSourceTypes.Range && tm.DrillPath.Count > 0))
			{
				TMB.CalculateLayoutForDrilledPath(lst, rectangles, book.WindowInfo.PointToPixelRatio);
				rectangles = TMB.Rectangles;
				minMax = TMB.MinMaxs;
			}


			if (forPrinting)
			{
				// For printing the scale is 600 / 72 ≈ 8.33 pixels per point instead of the window
				// ratio.
				float dpi = ServerSettings.PrintDpi / 72f;
				this.Dpi = ServerSettings.PrintDpi;
				Size = TMB.GetTreemapImageRectangle(dpi).Size;
			}
			else
			{
				Size = TMB.GetTreemapImageRectangle(book.WindowInfo.PointToPixelRatio).Size;
			}
			Treemap = tm;
			Helper = new TreemapHelper(tm, book.CurrentCulture);
			Rectangles = rectangles;
			NumericColumns = lst;
			MinMaxs = minMax;
			Lighten = TalmeVio.View.ColorGenerator.LightLight;
			Darken = TalmeVio.View.ColorGenerator.DarkDark;
			TreemapRendered = true;
		}
	}
}
