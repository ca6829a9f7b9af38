namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Serialization;
    using TalmeVio.Xml.Serialization;
    using TalmeVio.Extensions;

    /// <summary>
    /// A Collection of Strings, each of which can be serialised. This is similar to the 'AbstractObjectCollection'
    /// although that implementation requires the entries to be a specific type.
    /// 
    /// Reads / writes content like this:-
    /// 
    /// <xmlNodeName>
    ///   <childNodeName>Element 1</childNodeName>
    ///   <!-- any other childNodeName elements -->
    /// </xmlNodeName>
    /// </summary>
    public class StringCollection : List<string>, IReportObject, ISerialisableObject, IXmlSerializable
    {
        private string m_XmlNodeName;
        private string m_ChildNodeName;

        /// <summary>
        /// Constructor, must be used
        /// </summary>
        /// <param name="XmlNodeName">Name of the collection element to build this collection from / into XML</param>
        /// <param name="ChildNodeName">Name of each string child element to build this collection from / into XML</param>
        public StringCollection(string XmlNodeName, string ChildNodeName)
        {
            this.m_XmlNodeName = XmlNodeName;
            this.m_ChildNodeName = ChildNodeName;
        }

        #region IXmlSerialisable

        public IReportObject Parent
        {
            get;
            set;
        }

        public string Xml
        {
            get
            {
                return this.GetXml();
            }

            set
            {
                this.SetXml(value);
            }
        }

        /// <summary>
        /// Loads the object from an XML File
        /// </summary>
        /// <param name="Path">Path of file to load the collection from</param>
        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        /// <summary>
        /// Saves the object to an XML File
        /// </summary>
        /// <param name="Path">Path of file to save the collection to</param>
        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }
        #endregion

        #region IXmlSerializable

        public void WriteXml(XmlWriter writer)
        {
            // The element is always written, even when empty, so ReadXml always finds the
            // collection's node.
            writer.WriteStartElement(m_XmlNodeName);

            foreach (string strValue in this)
                writer.WriteElementString(m_ChildNodeName, strValue);

            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            this.Clear();

            if (reader.LocalName != m_XmlNodeName)
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read(); // End Element, read past it
                return;
            }

            // Read forward from this element
            reader.Read();

            // Each string child is read in turn until the closing collection tag; any child name
            // is taken as a string.
            while (true)
            {
                // Have we read all our string children
                if (reader.LocalName == m_XmlNodeName)
                {
                    reader.Read(); // End Element, read past it
                    return;
                }

                // ReadElementContentAsString moves past the child's end tag, so the loop moves
                // forward with each string.
                this.Add(reader.ReadElementContentAsString());
            }
        }

        /// <summary>
        /// Part of the IXmlSerializable implementation
        /// </summary>
        /// <returns>Null, as it is not required by our implementation</returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
