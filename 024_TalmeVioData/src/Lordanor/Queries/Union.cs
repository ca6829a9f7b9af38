using System;
using System.Xml;

namespace TalmeVio.Data.Lordanor.Queries
{
   [Serializable]
   public class Union : HierarchicalSpec
   {
      public override void WriteXml(XmlWriter writer)
      {
         // Writes a Union element around its children.
         writer.WriteStartElement("Union");
         // Each child writes its own XML, in enumeration order, inside the still-open Union
         // element.
         foreach (var c in this)
            c.WriteXml(writer);
         writer.WriteEndElement();
      }
   }
}
