using System;
using System.Xml;

namespace TalmeVio.Data.Lordanor.Queries
{
	/// <summary>The intersection of the hierarchical specs it holds</summary>
	[Serializable]
	public class Intersect : HierarchicalSpec
	{
		/// <summary>Writes the class as xml</summary>
		/// <param name="writer">The XmlWriter</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Intersect");

			// Each child spec is nested inside the Intersect element in list order.
			foreach (var item in this)
			{
				item.WriteXml(writer);
			}

			writer.WriteEndElement();
		}
	}
}
