using System.Xml;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// The <see cref="SerialisableObject"/> helpers called on any <see cref="ISerialisableObject"/>.
   /// </summary>
   public static class SerialisableObjectExtensions
   {
      /// <summary>
      /// Return the Xml for the given object
      /// </summary>
      public static string GetXml(this ISerialisableObject o)
      {
         return SerialisableObject.GetXml(o);
      }

      /// <summary>
      /// Deserialises an object from Xml
      /// </summary>
      public static void SetXml(this ISerialisableObject o, string xml)
      {
         SerialisableObject.SetXml(o, xml);
      }

      /// <summary>
      /// Reads an element the object does not know, as an object of the type its name gives
      /// </summary>
      public static object ReadUnknownElement(this ISerialisableObject o, XmlReader reader)
      {
         return SerialisableObject.ReadUnknownElement(o, reader);
      }
   }
}
