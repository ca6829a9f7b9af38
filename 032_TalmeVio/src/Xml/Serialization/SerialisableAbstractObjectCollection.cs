using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ComponentModel;

using TalmeVio.Collections;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// Base class for an Xml serialisable collection
   /// which can contain polymorphically derived objects
   /// </summary>
   /// <typeparam name="T">Type of object in the list</typeparam>
   public abstract class SerialisableAbstractObjectCollection<T> : OverridableList<T>, ISerialisableObject, IXmlSerializable
      where T : ISerialisableObject
   {
      /// <summary>
      /// Node name to wrap the collection contents in
      /// </summary>
      protected string m_XmlNodeName;
      private bool m_CheckTagNameInRead;

      /// <summary>
      /// Returns a new instance of type T
      /// Used by the read methods to populate the collection
      /// </summary>
      /// <param name="reader">XmlReader</param>
      /// <returns>An object derived from T, dependending on the xml contents</returns>
      protected abstract T New(XmlReader reader);

      /// <summary>
      /// Create new object
      /// </summary>
      /// <param name="XmlNodeName">Node name to wrap the collection contents in</param>
      public SerialisableAbstractObjectCollection(string XmlNodeName)
      {
         // This is the element name written around the items. It is also the name checked by
         // CheckTagNameInRead.
         m_XmlNodeName = XmlNodeName;
      }

      /// <summary>
      /// Is this collection always be written, even if there are no items in it ?
      /// </summary>
      public bool XmlWrittenIfEmpty { get; set; }

      /// <summary>
      /// Should derived object read attributes from the empty element ?
      /// </summary>
      public bool XmlAttributesReadIfEmpty { get; set; }

      /// <summary>
      /// Checks that the xml parsed actually represents the collection
      /// Ignore for serialisation from a configuration if it represents something else
      /// </summary>
      public bool CheckTagNameInRead
      {
         // When set, ReadXml throws unless the current element's local name equals the name given
         // to the constructor.
         get { return m_CheckTagNameInRead; }
         set { m_CheckTagNameInRead = value; }
      }

      /// <summary>
      /// Xml represnetation of the whole collection
      /// </summary>
      public string Xml
      {
         get { return SerialisableObject.GetXml(this); }
         set
         {
            // Null or empty text clears the collection, because SetXml returns without reading for
            // such input.
            if (string.IsNullOrEmpty(value))
            {
               Clear();
            }
            SerialisableObject.SetXml(this, value);
         }
      }

      /// <summary>
      /// Load the collection from an Xml file
      /// </summary>
      public void LoadXml(string Path)
      {
         SerialisableObject.LoadXml(this, Path);
      }


      /// <summary>
      /// Save the collection to an Xml file
      /// </summary>
      public void SaveXml(string Path)
      {
         SerialisableObject.SaveXml(this, Path);
      }

      /// <summary>
      /// Write the entire collection to xml
      /// </summary>
      /// <param name="writer">Xml Writer</param>
      public virtual void WriteXml(XmlWriter writer)
      {
         // An empty collection writes nothing at all unless XmlWrittenIfEmpty is set. Reading that
         // back leaves the collection empty.
         if (Count == 0 && !XmlWrittenIfEmpty)
         {
            return;
         }

         writer.WriteStartElement(m_XmlNodeName);
         WriteAttributes(writer);
         foreach (T v in this)
         {
            v.WriteXml(writer);
         }
         writer.WriteEndElement();
      }

      /// <summary>
      /// Write the entire collection to xml
      /// </summary>
      /// <param name="writer">Xml Writer</param>
      /// <param name="writeObject">Called before each item is writte, allowing you to cancel it on a per item basis</param>
      protected virtual void WriteXml(XmlWriter writer, CancelEventHandler writeObject)
      {
         // Unlike the public overload, this always writes the wrapper, even for an empty
         // collection or when every item is cancelled.
         writer.WriteStartElement(m_XmlNodeName);
         WriteAttributes(writer);
         foreach (T v in this)
         {
            CancelEventArgs e = new CancelEventArgs();
            // The item is passed as the sender. Setting Cancel skips only that item.
            writeObject(v, e);
            if (!e.Cancel)
            {
               v.WriteXml(writer);
            }
         }
         writer.WriteEndElement();
      }

      /// <summary>
      /// Called by WriteXml to write the attributes of the collection element
      /// </summary>
      /// <param name="writer">Xml Writer</param>
      protected virtual void WriteAttributes(XmlWriter writer)
      {
      }

      /// <summary>
      /// Read the entire collection from xml
      /// </summary>
      /// <param name="reader">Xml Reader</param>
      public virtual void ReadXml(XmlReader reader)
      {
         // Clearing first means a read that throws partway leaves only the items added before the
         // failure.
         Clear();

         if (CheckTagNameInRead && reader.LocalName != m_XmlNodeName)
         {
            throw new Exception("Unexpected Node");
         }

         // An empty element such as <Items/> has no end tag. One Read moves past it, and the
         // collection stays empty.
         if (reader.IsEmptyElement)
         {
            if (XmlAttributesReadIfEmpty)
            {
               ReadAttributes(reader);
            }

            reader.Read();
            return;
         }

         // The closing tag is matched against the name actually found here, not m_XmlNodeName.
         // This lets the collection read a wrapper with another name when CheckTagNameInRead is
         // off.
         string nodeName = reader.LocalName;
         // Attributes are read before advancing, because they are only reachable while the reader
         // sits on the start element.
         ReadAttributes(reader);
         reader.Read();

         // Each item's ReadXml must leave the reader past its own element. If an item stops short,
         // this loop never reaches the closing tag and never ends. It relies on whitespace being
         // ignored by the read settings; otherwise a whitespace node would be handed to New as an
         // item.
         while (reader.LocalName != nodeName)
         {
            T v = New(reader);
            BeforeReadXml(v);
            v.ReadXml(reader);
            Add(v);
         }
         // Moves past the collection's end tag, so the next sibling is current for the caller.
         reader.Read();
      }

      /// <summary>
      /// Called by ReadXml to read the attributes of the collection element
      /// </summary>
      /// <param name="reader">Xml Reader</param>
      protected virtual void ReadAttributes(XmlReader reader)
      {
      }

      /// <summary>
      /// Called before each Item is read, allows settings to be set on the object before it populates from Xml
      /// </summary>
      /// <param name="obj"></param>
      protected virtual void BeforeReadXml(T obj)
      {
      }

      /// <summary>
      /// Not implemented, because XmlSerializer is not used
      /// </summary>
      /// <returns>null</returns>
      public XmlSchema GetSchema()
      {
         return null;
      }
   }
}
