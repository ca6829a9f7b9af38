using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.SmallMultipleCharts {
	public static class LegendLayout {
		/// <summary>
		/// Get the plot area for a chart given its bounds, the external legend that it may have and any integration 
		/// </summary>
		public static Rectangle GetPlotArea(Rectangle bounds, LegendTemplate? legend, bool integratedLegendOn, double ptToPx) {
			//if the legend isn't turned on then it will have no impact; if we integrate the legend it will have no impact either
			if (legend is null || !legend.Enabled || integratedLegendOn)
				return bounds;

			int lw = (int)(legend.Width * ptToPx);
			int lh = (int)(legend.Height * ptToPx);

			int left = bounds.Left;
			int top = bounds.Top;
			int width = bounds.Width;
			int height = bounds.Height;

			switch (legend.Position) {
				// For Top the top edge moves down, and for Left the left edge moves right. Bottom
				// and Right only shrink the size without moving the origin.
				case Positions.Bottom: height -= lh; break;
				case Positions.Top: top += lh; height -= lh; break;
				case Positions.Right: width -= lw; break;
				case Positions.Left: left += lw; width -= lw; break;
				default: break;
			}

			// Width and height are clamped to at least 1, so a legend larger than the bounds never
			// gives an empty or negative rectangle.
			return new Rectangle(left, top, Math.Max(1, width), Math.Max(1, height));
		}
	}
}
