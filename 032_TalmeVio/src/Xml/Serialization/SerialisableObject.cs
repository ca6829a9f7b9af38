using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Destructurama.Attributed;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// Based class for serialisable objects
   /// </summary>
   public abstract class SerialisableObject : ISerialisableObject, IXmlSerializable
   {
      /// <summary>
      /// Writes the Xml Serialisation for this object out to an Xml stream
      /// </summary>
      /// <param name="writer">Xml Stream</param>
      public abstract void WriteXml(XmlWriter writer);

      /// <summary>
      /// Reads the Xml Serialisation for this object in from an Xml stream
      ///
      /// Post condition: The reader should be pointing to the element after the node that represents this object
      /// </summary>
      /// <param name="reader">Xml Stream</param>
      public abstract void ReadXml(XmlReader reader);

      /// <summary>
      /// Clones using .Net XML serialisation
      /// </summary>
      /// <typeparam name="T">Type of object to clone</typeparam>
      /// <param name="source">Object to clone</param>
      /// <returns>Copy of the object</returns>
      public static T Clone<T>(T source)
      {
         // T must be serialisable by XmlSerializer. For IXmlSerializable types it calls their own
         // WriteXml and ReadXml.
         XmlSerializer s = new XmlSerializer(typeof(T));

         string xml;
         using (StringWriter sw = new StringWriter())
         {
            s.Serialize(sw, source);
            xml = sw.ToString();
         }

         T clone;
         using (StringReader sr = new StringReader(xml))
         {
            clone = (T)s.Deserialize(sr);
         }
         return clone;
      }

      /// <summary>
      /// Return the Xml for the given object
      /// </summary>
      /// <param name="o">Object to serialise to xml</param>
      /// <returns>Xml</returns>
      public static string GetXml(ISerialisableObject o)
      {
         return GetXml(o, GetDefaultWriteSettings());
      }

      /// <summary>
      /// Return the Xml for the given object
      ///
      /// This is the default away to serialise objects
      /// derived from SerialisableObject, because the Xml serializer is not used
      /// </summary>
      /// <param name="o">Object to serialise to Xml</param>
      /// <param name="settings">Xml Serialisation Settings</param>
      /// <returns>Xml string</returns>
      public static string GetXml(ISerialisableObject o, XmlWriterSettings settings)
      {
         using (MemoryStream str = new MemoryStream())
         {
            // Number and date text follows CultureForSerialisation rather than the user's regional
            // settings. Text written under one culture must be read under the same one.
            using (SerialisationCulture.BeginSerialisation())               // Ensures the serialisation culture is active, so numbers and date can be written in a culture-independent way
            {
               using (XmlWriter writer = XmlWriter.Create(str, settings))
               {
                  o.WriteXml(writer);                                       // Passes the xml serialisation stream down to the current object
               }
               // The writer is disposed first so its buffered output is flushed before the stream
               // is rewound. The stream stays open because CloseOutput defaults to false.
               str.Position = 0;
               // With UTF-8 the writer emits a byte order mark. StreamReader detects it and drops
               // it, so the returned string starts at the XML itself.
               using (StreamReader reader = new StreamReader(str))
               {
                  return reader.ReadToEnd();
               }
            }
         }
      }

      /// <summary>
      /// Saves an object to an Xml file, entire does.
      ///
      /// Useful For configuration objects which understand the enviroment's Configuration Path
      /// </summary>
      /// <param name="o">Object to save</param>
      /// <param name="Path">Path of the file to save the Xml to</param>
      public static void SaveXml(ISerialisableObject o, string Path)
      {
         SaveXml(o, Path, GetDefaultWriteSettings());
      }

      /// <summary>
      /// Saves an object to an Xml file, entire does.
      ///
      /// Useful For configuration objects which understand the enviroment's Configuration Path
      /// </summary>
      /// <param name="o">Object to save</param>
      /// <param name="Path">Path of the file to save the Xml to</param>
      /// <param name="settings">Xml Writer settings - output format and encoding</param>
      public static void SaveXml(ISerialisableObject o, string Path, XmlWriterSettings settings)
      {
         using (SerialisationCulture.BeginSerialisation())                 // Ensures the serialisation culture is active, so numbers and date can be written in a culture-independent way
         {
            // Creates the file or overwrites it if it already exists.
            using (XmlWriter writer = XmlWriter.Create(Path, settings))
            {
               o.WriteXml(writer);                                        // Passes the xml serialisation stream down to the current object
            }
         }
      }

      /// <summary>
      /// Deserialises an object from Xml
      /// </summary>
      /// <param name="o">Object to deserialise</param>
      /// <param name="xml">string containing the objects xml</param>
      public static void SetXml(ISerialisableObject o, string xml)
      {
         SetXml(o, xml, GetDefaultReadSettings());
      }

      /// <summary>
      /// Deserialises an object from Xml
      /// </summary>
      /// <param name="o">Object to deserialise</param>
      /// <param name="xml">string containing the objects xml</param>
      /// <param name="settings">Xml format to expect</param>
      public static void SetXml(ISerialisableObject o, string xml, XmlReaderSettings settings)
      {
         // Null or empty input leaves the object unchanged. It is not reset.
         if (string.IsNullOrEmpty(xml))
         {
            return;
         }
         using (StringReader strreader = new StringReader(xml))
         {
            using (SerialisationCulture.BeginSerialisation())                 // Ensures the serialisation culture is active, so numbers and date can be parsed in a culture-independent way
            {
               using (XmlReader reader = XmlReader.Create(strreader, settings))
               {
                  // Skips the XML declaration and any leading ignorable nodes, so ReadXml starts
                  // on the root element.
                  reader.MoveToContent();
                  o.ReadXml(reader);
               }
            }
         }
      }

      protected internal object ReadUnknownElement(XmlReader reader)
      {
         return ReadUnknownElement(this, reader);
      }

      /// <summary>
      /// Delegate the creation of new objects back to the Scheme
      ///
      /// As the Workbook logic calls the scheme for e.g. a new Axis, these calls are redirected
      /// to the version of ReadUnknownElement that understands the Scheme factory methods.  This doesn't
      /// create any references as because it's a virtual method
      ///
      /// However there is no access to a Scheme when reading e.g. a Conditional Format Rule from the Project,
      /// in this case other methods in Scheme are used, which rely on the content of the objects.  So, the
      /// Scheme knows all about these objects and their serialisation, but the objects don't have any
      /// references to the Scheme or any concept of such naughty behaviour.
      /// </summary>
      /// <param name="o">Object to activate the version of ReadUnknownElement on</param>
      /// <param name="reader">XmlReader to read the element from</param>
      /// <returns></returns>
      public static object ReadUnknownElement(ISerialisableObject o, XmlReader reader)
      {
         // The hook is thread-static. It must be installed through UnknownElementReader on the
         // same thread that performs the read.
         if (UnknownElementReader.ReadUnknownElementFunc == null)
         {
            throw new NullReferenceException("ReadUnknownElement.ReadUnknownElementFunc not set.");
         }
         return UnknownElementReader.ReadUnknownElementFunc(o, reader);
      }

      /// <summary>
      /// Load and deserialise an Xml file into an existing object
      /// </summary>
      /// <param name="o">Object to deserialise</param>
      /// <param name="Path">Path of the file to deserialise</param>
      public static void LoadXml(ISerialisableObject o, string Path)
      {
         LoadXml(o, Path, GetDefaultReadSettings());
      }

      /// <summary>
      /// Load and deserialise an Xml file into an existing object
      /// </summary>
      /// <param name="o">Object to deserialise</param>
      /// <param name="Path">Path of the file to deserialise</param>
      /// <param name="settings">Xml format to expect</param>
      public static void LoadXml(ISerialisableObject o, string Path, XmlReaderSettings settings)
      {
         using (SerialisationCulture.BeginSerialisation())                 // Ensures the serialisation culture is active, so numbers and date can be parsed in a culture-independent way
         {
            using (XmlReader reader = XmlReader.Create(Path, settings))
            {
               // Skips the XML declaration and any leading ignorable nodes, so ReadXml starts on
               // the root element.
               reader.MoveToContent();
               o.ReadXml(reader);
            }
         }
      }

      /// <summary>
      /// Property that returns the Xml for this object
      /// </summary>
      [JsonIgnore]
      [NotLogged]
      public string Xml
      {
         get { return GetXml(this); }
         set { SetXml(this, value); }
      }

      /// <summary>
      /// Load and deserialise an Xml file into this (existing) object
      /// </summary>
      /// <param name="Path">Path of the file to load from</param>
      public void LoadXml(string Path)
      {
         LoadXml(this, Path);
      }

      /// <summary>
      /// Saves an object to an Xml file, entire does.
      ///
      /// Useful For configuration objects which understand the enviroment's Configuration Path
      /// </summary>
      /// <param name="Path">Path of the file to save the Xml to</param>
      public void SaveXml(string Path)
      {
         SaveXml(this, Path);
      }

      /// <summary>
      /// Default settings for XML READ
      /// </summary>
      /// <returns>Xml Reader Settings</returns>
      public static XmlReaderSettings GetDefaultReadSettings()
      {
         XmlReaderSettings settings = new XmlReaderSettings()
         {
            IgnoreComments = true,                                // Ignore Comments
            IgnoreProcessingInstructions = true,                  // Ignore Processing instructions
            IgnoreWhitespace = true,                              // Ignore whitespace
            DtdProcessing = DtdProcessing.Prohibit                // Throw if a DTD is found
         };
         return settings;
      }

      /// <summary>
      /// Default settings for Xml WRITE
      /// </summary>
      /// <returns>Xml settings</returns>
      public static XmlWriterSettings GetDefaultWriteSettings()
      {
         XmlWriterSettings settings = new XmlWriterSettings()
         {
            Encoding = Encoding.UTF8,                  // File encoding
            Indent = false,                            // Don't Indent with spaces, it confused the content of multiline text
         };
         return settings;
      }

      /// <summary>
      /// Not implemented, because XmlSerializer is not used
      /// </summary>
      /// <returns>null</returns>
      public XmlSchema GetSchema()
      {
         return null;
      }

      /// <summary>
      /// Returns true if the string is '1', 'true' or 'y'
      /// </summary>
      /// <param name="s">string to test</param>
      /// <returns>true/false</returns>
      public static bool IsTrue(string s)
      {
         // Matching is case-insensitive, so "TRUE" and "Y" count. Null, "0", "yes" and anything
         // else give false.
         return string.Equals(s, "1", StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(s, "true", StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(s, "y", StringComparison.InvariantCultureIgnoreCase);
      }

      /// <summary>
      /// Returns "1" if b = true, else "0"
      /// </summary>
      /// <param name="b">bool to convert to string</param>
      /// <returns>"1" or "0"</returns>
      public static string BoolToString(bool b)
      {
         return b ? "1" : "0";
      }

      /// <summary>
      /// Used to check the name of an opening element in current reader, or the element after it.
      /// This happens in ReadXML methods that represent the contents of the node they wrap xml around in
      /// the corresponding WriteXml method.
      ///
      /// It advances the reader if a tag is not found.
      /// </summary>
      /// <param name="reader">XmlReader</param>
      /// <param name="expectedElementName">expected element name</param>
      /// <returns>True if found</returns>
      protected static bool CheckWrappedOpeningTag(XmlReader reader, string expectedElementName)
      {
         // Name includes any namespace prefix, so "x:Foo" does not match "Foo".
         if (reader.Name == expectedElementName)
         {
            return true;
         }
         // At most one node is read. When false is returned, the reader has still moved one node
         // forward.
         if (reader.Read() && reader.Name == expectedElementName)
         {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Get the Xml bytes from an object using default settings
      /// </summary>
      /// <param name="o">Object to serialise</param>
      /// <returns>byte array</returns>
      public static byte[] GetXmlBytes(SerialisableObject o)
      {
         byte[] bytes;
         using (MemoryStream str = new MemoryStream())
         {
            using (SerialisationCulture.BeginSerialisation())
            {
               using (XmlWriter writer = XmlWriter.Create(str, GetDefaultWriteSettings()))
               {
                  o.WriteXml(writer);
               }
            }
            // The bytes include the UTF-8 byte order mark written by the default settings.
            bytes = str.ToArray();
         }
         return bytes;
      }

      /// <summary>
      /// Writes an element and its inner content, specialising in writing
      /// differences between null and empty strings.
      /// </summary>
      /// <param name="writer">Xml writer</param>
      /// <param name="elementName">Element name</param>
      /// <param name="value">Value to write</param>
      protected static void WriteElementStringOrNull(XmlWriter writer, string elementName, string value)
      {
         // Null becomes <name isnull="1"/>. An empty string is written without the attribute and
         // reads back as "", so the two stay distinct.
         if (value == null)
         {
            writer.WriteStartElement(elementName);
            writer.WriteAttributeString( "isnull", BoolToString(true));
            writer.WriteEndElement();
         }
         else
         {
            writer.WriteElementString(elementName, value);
         }
      }

      /// <summary>
      /// Read wrapper to read the string content of an element with properly handling of null/empty
      /// string content.
      /// </summary>
      /// <param name="reader">Xml Reader</param>
      /// <returns>string value</returns>
      protected static string ReadElementStringOrNull(XmlReader reader)
      {
         // The reader must be on the element's start tag. Any value of isnull other than "1",
         // "true" or "y" reads as normal content.
         if ( reader.HasAttributes && IsTrue( reader.GetAttribute( "isnull")))
         {
            // A null value was written as an empty element, so one Read moves past it.
            reader.Read();
            return null;
         }
         // Advances past the end tag, as the null branch does, so callers see the same position
         // either way.
         return reader.ReadElementContentAsString();
      }

      /// <summary>
      /// Is the code currently persisting the xml out to a file or string, which will be read back into
      /// the current application or library ?
      /// </summary>
      public static bool Persisting { get; private set; }

      /// <summary>
      /// Starts persisting xml out to a file or string, which will be read back into the current application or library  .
      /// </summary>
      public static IDisposable BeginPersisting()
      {
         return new PersistImpl();
      }

      /// <summary>
      /// Internal helper class for the BeginPersisting method
      /// </summary>
      private class PersistImpl : IDisposable
      {
         private bool revert;

         public PersistImpl()
         {
            // Only the outermost scope resets the flag. For example, outer begin sets true, inner
            // begin sees true, inner dispose leaves it true, and outer dispose sets false. The
            // flag is shared by all threads.
            if (!Persisting)
            {
               Persisting = true;
               revert = true;
            }
            else
            {
               revert = false;
            }
         }

         public void Dispose()
         {
            if (revert)
            {
               Persisting = false;
            }
         }
      }

   }
}
