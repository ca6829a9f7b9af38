/*
 * Collection of point colours serialised under a points element, with accessors that find an entry
 * by its type string.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class SparkPoints : SerialisableObjectCollection<SparkColor>
	{
		public SparkPoints() : base("points")
		{
		}

		public SparkColor First { get { return GetColour("first"); } }
		public SparkColor Last { get { return GetColour("last"); } }
		public SparkColor Low { get { return GetColour("low"); } }
		public SparkColor High { get { return GetColour("high"); } }
		public SparkColor Marker { get { return GetColour("marker"); } }
		public SparkColor Negative { get { return GetColour("negative"); } }

		/// <summary>
		/// Performs a linear search that returns the first entry whose Type matches exactly, or
		/// null when none does, so every accessor above can return null.
		/// </summary>
		SparkColor GetColour(string Type)
		{
			foreach (SparkColor c in this)
			{
				if (c.Type == Type)
				{
					return c;
				}
			}
			return null;
		}
	}
}
