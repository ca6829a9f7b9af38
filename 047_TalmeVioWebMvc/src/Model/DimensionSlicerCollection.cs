using TalmeVio.Model;

using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Strongly typed collection to hold <see cref="DimensionSlicer"/>s
	/// </summary>
	public class DimensionSlicerCollection : TalmeVio.Model.DimensionSlicerCollection
	{
		protected override TalmeVio.Model.DimensionSlicer New(XmlReader reader)
        {
            // The reader is ignored; every loaded slicer is the web type with render state.
            return new DimensionSlicer();
        }
	}
}
