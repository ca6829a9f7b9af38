/*
 * Renders shapes of type "p" as a pattern bitmap in the OLE-converted color, falling back to an
 * empty image when no pattern is returned; other types use the base renderer.
 */
using System.Drawing;

namespace TalmeVio.Web.Mvc.View
{
	public class ShapeImageRenderer : TalmeVio.View.ShapeImageRenderer
	{
		public override Bitmap Render()
		{
			if (Type == "p")
			{
				var bmpPattern = RenderPattern();
				return bmpPattern;
			}
			else
			{
				return base.Render();
			}
		}

		private Bitmap RenderPattern()
		{
			return TalmeVio.Web.Mvc.View.ExcelCompatibility.RangeCompatibility.GetPattern(Pattern, ColorTranslator.FromOle(Color)) ?? base.RenderEmptyImage();
		}
	}
}
