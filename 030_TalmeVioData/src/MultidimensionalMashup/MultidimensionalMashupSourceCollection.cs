/*
 * A serialisable collection of MultidimensionalMashupSource items whose constructor passes the
 * name "sources" to its base.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.MultidimensionalMashup
{
	public class MultidimensionalMashupSourceCollection : SerialisableObjectCollection<MultidimensionalMashupSource>
	{
		public MultidimensionalMashupSourceCollection() : base("sources")
		{
		}
	}
}
