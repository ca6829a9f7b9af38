/*
 * A typed collection of GridChartDimension items that gives its base the name
 * "DimensionsCollection".
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class GridChartDimensionCollection : SerialisableObjectCollection<GridChartDimension>
	{
		public GridChartDimensionCollection() : base("DimensionsCollection")
		{
		}
	}
}
