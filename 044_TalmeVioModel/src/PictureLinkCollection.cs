/*
 * Holds picture links serialised under a picturelinks element. The string indexer returns the
 * first link whose generated name matches, ignoring case, or null.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
namespace TalmeVio.Model
{
    public class PictureLinkCollection : SerialisableObjectCollection<PictureLink>
    {
        public PictureLinkCollection(): base("picturelinks")
        {
        }
		 public PictureLink this[string name]
        {
            get { return this.FirstOrDefault(p => String.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)); }
        }
    }
}
