/*
 * Gives the shared widget container a z-order and a bounding rectangle for use as a floating web
 * object; the collection builds this subclass every time, ignoring the reader.
 */
using System.Drawing;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Model.Widgets;
using TalmeVio.Repository;

namespace TalmeVio.Web.Mvc.Model.Widgets
{
	public class WidgetContainer : TalmeVio.Model.Widgets.WidgetContainer, IFloatingWebObject
	{
		public int ZIndex { get; set; }

		public RectangleF BoundingRectangle { get; set; }
	}

	public class WidgetContainerCollection : TalmeVio.Model.Widgets.WidgetContainerCollection
	{
		protected override TalmeVio.Model.Widgets.WidgetContainer New(XmlReader reader)
		{
			return new WidgetContainer();
		}
	}
}
