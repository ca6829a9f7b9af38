/*
 * A pager collection with the name "pagers". New ignores the reader and always returns a default
 * Pager. The Guid indexer returns the first match, or null when none matches.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class PagerCollection : SerialisableAbstractObjectCollection<Pager>
	{
		public PagerCollection() : base("pagers")
		{
		}

		protected override Pager New(System.Xml.XmlReader reader)
		{
			return new Pager();
		}

		public Pager? this[System.Guid guid] => this.FirstOrDefault(p => p.Guid == guid);
	}
}
