using System.Xml.Serialization;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// An object that reads and writes its own Xml (see SerialisableObject for the helpers that implement these members).
   /// </summary>
   public interface ISerialisableObject : IXmlSerializable
   {
      /// <summary>
      /// The Xml of this object; setting it reads the object from the Xml
      /// </summary>
      string Xml { get; set; }

      /// <summary>
      /// Reads this object from an Xml file
      /// </summary>
      void LoadXml(string Path);

      /// <summary>
      /// Writes this object to an Xml file
      /// </summary>
      void SaveXml(string Path);
   }
}
