using TalmeVio.Model;

using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Strongly typed collection to hold <see cref="DimensionSlicerList"/>s
	/// </summary>
	public class DimensionSlicerListCollection : TalmeVio.Model.DimensionSlicerListCollection
	{
        /// <summary>
        /// Creates a new DimensionSlicerList.
        /// </summary>
        protected override TalmeVio.Model.DimensionSlicerList New(XmlReader reader)
        {
            // The reader is ignored; every list loaded from XML is the web DimensionSlicerList,
            // which carries ZIndex and a bounding rectangle.
            return new DimensionSlicerList();
        }
	}
}
