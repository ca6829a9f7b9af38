/*
 * Writes a named subset as an empty Subset element whose only content is its Name attribute, with
 * no child elements.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.Lordanor.Queries
{
   [Serializable]
   public class Subset : HierarchicalSpecObject
   {
      /// <summary>
      /// gets the name of the subset
      /// </summary>
      public string Name { get; set; }

      public override void WriteXml(XmlWriter writer)
      {
         writer.WriteStartElement("Subset");
         writer.WriteAttributeString("Name", Name);
         writer.WriteEndElement();
      }
   }
}
