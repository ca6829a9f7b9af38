/*
 * A grid collection with the name "grids". Its Guid indexer returns the first matching grid, or
 * null when none matches.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class GridCollection : SerialisableObjectCollection<Grid>
	{
		public GridCollection() : base("grids")
		{
		}

		public Grid? this[System.Guid Guid] => this.FirstOrDefault(grd => grd.Guid == Guid);
	}
}
