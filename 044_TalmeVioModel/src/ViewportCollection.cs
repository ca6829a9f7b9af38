using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Viewports serialised under the "viewports" element; subclasses choose the viewport class made.
    /// </summary>
    public class ViewportCollection : SerialisableAbstractObjectCollection<Viewport>
    {
        public ViewportCollection() : base("viewports") { }

        protected override Viewport New(XmlReader reader)
        {
            return NewViewport();
        }

        /// <summary>
        /// Makes a viewport of the kind this collection holds; it is not added.
        /// </summary>
        public virtual Viewport NewViewport()
        {
            return new Viewport();
        }
    }
}
