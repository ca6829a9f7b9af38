/*
 * Collection of sparkline groups serialised under a sparklines element, with pixel padding
 * constants of 1 horizontally and 5 vertically.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class SparklineGroupCollection : SerialisableObjectCollection<SparklineGroup>
	{
		public const int HorizontalPaddingPx = 1;
		public const int VerticalPaddingPx = 5;

		public SparklineGroupCollection()
			: base("sparklines")
		{
		}
	}
}
