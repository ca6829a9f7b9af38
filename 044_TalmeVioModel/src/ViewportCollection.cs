using System;
using System.Linq;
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

        /// <summary>
        /// Returns the first viewport with the given Guid, or null when none matches.
        /// </summary>
        public Viewport this[Guid guid] => this.FirstOrDefault(vp => vp.Guid == guid);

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
