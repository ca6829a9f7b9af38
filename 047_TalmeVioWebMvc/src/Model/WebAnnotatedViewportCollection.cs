/*
 * Viewport collection whose New ignores the reader and always creates a WebAnnotatedViewport.
 */
using System.Xml;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
  public class WebAnnotatedViewportCollection : AnnotatedViewportCollection
  {
    protected override AnnotatedViewport New(XmlReader reader)
    {
      return new WebAnnotatedViewport();
    }
  }
}
