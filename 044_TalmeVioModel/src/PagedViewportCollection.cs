/*
 * Holds paged viewports under the "pagedviewports" XML element and finds one by Guid, returning
 * the first match or null.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model {
    public class PagedViewportCollection : SerialisableObjectCollection<PagedViewport> {
        public PagedViewportCollection() : base("pagedviewports") { }

        public PagedViewport this[Guid guid] {
            get { return this.FirstOrDefault(pvp => pvp.Guid == guid); }
        }
    }
}
