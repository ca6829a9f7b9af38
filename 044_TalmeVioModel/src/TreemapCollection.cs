/*
 * Collection of treemaps serialised under a "treemaps" element, with lookup by Guid.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class TreemapCollection : SerialisableObjectCollection<Treemap>
    {
        public TreemapCollection()
            : base("treemaps")
        {
        }

        /// <summary>
        /// Walks the items in order and returns the first treemap with a matching Guid, or null.
        /// </summary>
        public Treemap this[Guid Guid]
        {
            get
            {
                foreach (Treemap l in this)
                {
                    if (l.Guid == Guid) return l;
                }

                return null;
            }
        }
    }
}
