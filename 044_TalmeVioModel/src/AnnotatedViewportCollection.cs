/*
 * Collection of annotated viewports serialised under an annotatedviewports element; the Guid
 * indexer returns the first match, or null when none matches.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class AnnotatedViewportCollection : SerialisableObjectCollection<AnnotatedViewport>
    {
        public AnnotatedViewportCollection()
            : base("annotatedviewports")
        {
        }

        public AnnotatedViewport this[System.Guid guid]
        {
            get
            {
                return this.FirstOrDefault(vp => vp.Guid == guid);
            }
        }
    }
}
