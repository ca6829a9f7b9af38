/*
 * Holds a low and a high integer size and stores them as two attributes of a "sizegradient"
 * element, reading them back under the same names.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
   public class SizeGradient : SerialisableObject
   {
       public int LowSize { get; set; }
       public int HighSize { get; set; }

       public override void WriteXml(XmlWriter writer)
       {
           writer.WriteStartElement("sizegradient");

           writer.WriteAttributeString("lowsize", LowSize.ToString());
           writer.WriteAttributeString("highsize", HighSize.ToString());

           writer.WriteEndElement();
       }

       public override void ReadXml(XmlReader reader)
       {
           if (reader.LocalName != "sizegradient") throw new Exception("Unexpected Node");
           // Captured before the attribute walk, because once the reader sits on an attribute
           // IsEmptyElement no longer describes the element itself.
           bool wasEmpty = reader.IsEmptyElement;

           while (reader.MoveToNextAttribute())
           {
               switch (reader.Name)
               {
                   case "lowsize":
                       // Convert.ToInt32 throws on non-numeric text; a missing attribute leaves
                       // the property unchanged, which is 0 on a new object.
                       this.LowSize = Convert.ToInt32(reader.Value);
                       break;
                   case "highsize":
                       this.HighSize = Convert.ToInt32(reader.Value);
                       break;
               }
           }

           if (wasEmpty)
           {
               reader.Read();
               return;
           }

           reader.Read();

           // Read any nested xml:
           while (true)
           {
               // Any child elements are skipped whole until the closing sizegradient tag, which is
               // then consumed so the caller resumes at the following node.
               if (reader.LocalName == "sizegradient")
               {
                   reader.Read(); // any white space nodes
                   return;
               }

               reader.Skip();
           }
       }
   }
}
