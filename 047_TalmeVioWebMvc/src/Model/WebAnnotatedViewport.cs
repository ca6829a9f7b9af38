/*
 * Annotated viewport that also carries the z-order and bounding rectangle that floating web
 * objects need.
 */
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
  public class WebAnnotatedViewport : AnnotatedViewport, IFloatingWebObject, IFloatingObject
  {
    public WebAnnotatedViewport()
    {
    }
    public int ZIndex { get; set; }

    public RectangleF BoundingRectangle { get; set; }
  }
}
