/*
 * Checks that moving a measure annotation into a new box lays out its connector line inside that
 * box, and that one undo puts the measure back where it was.
 */
using System.Drawing;
using System.Linq;
using GemBox.Presentation;
using TalmeVio.Controller;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class AnnotatedViewportControllerTests
	{
		[Fact]
		public void MovedMeasureLaysOutItsLineAndUndoPutsItBack()
		{
			var viewport = new AnnotatedViewport();
			viewport.Document.Slides.AddNew();
			viewport.ActiveSlide = 0;
			var controller = new AnnotatedViewportController(viewport);

			var measure = controller.AddMeasure(System.Drawing.Color.Green, "0");
			var before = controller.GetLocation(measure);
			// The last four arguments are x 100, y 50, width 30 and height 160. The line's x is
			// 100 + 30/2 = 115, each end is inset by 2.5, so it starts at 52.5, and its length is
			// 160 − 5 = 155.
			controller.Move(new[] { measure }, before, 100, 50, 30, 160);
			var line = ((GroupShape)measure).Drawings.OfType<Connector>().Single();

			// an upright measure runs down the middle, between 5-point end markers
			Assert.Equal(new RectangleF(115, 52.5f, 0, 155), controller.GetLocation(line));
			controller.Undo();
			Assert.Equal(before, controller.GetLocation(measure));
		}
	}
}
