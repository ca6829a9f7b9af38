/*
 * Substitutes web types: NewViewport returns a WebViewport, and the collection's New returns a
 * WebViewportWithTrigger without reading its XmlReader.
 */
using TalmeVio.Model;
using System.Xml;

namespace TalmeVio.Web.Mvc.Model
{
    public class WebViewportWithTrigger : ViewportWithTrigger
    {
        protected override Viewport NewViewport()
        {
            return new WebViewport();
        }
    }

    public class WebViewportWithTriggerCollection : ViewportWithTriggerCollection
    {
        protected override ViewportWithTrigger New(XmlReader reader)
        {
            return new WebViewportWithTrigger();
        }
    }
}
