/*
 * A typed collection of GridChart items that gives its serialisable base the name "gridcharts".
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class GridChartCollection : SerialisableObjectCollection<GridChart>
	{
		public GridChartCollection() : base("gridcharts")
		{
		}
	}
}
