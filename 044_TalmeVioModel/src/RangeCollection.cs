/*
 * Stores a list of ranges that serialises itself as an XML element, named by the constructor,
 * holding one rangeItem child per range. Each range is read and written through the Workbook
 * range-element helpers, and file loading and saving go through SerialisableObject.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class RangeCollection 
		: List<Range>
		, ISerialisableObject 
		, IXmlSerializable
    {
		/// <summary>
		/// No string form is available: both get and set throw NotSupportedException, so callers
		/// must use ReadXml, WriteXml, LoadXml or SaveXml instead.
		/// </summary>
		public string Xml
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}
		
		string _collectionName;
		const string RangeElementName = "rangeItem";

        public RangeCollection(string collectionName)
        {
            _collectionName = collectionName;
        }
        
        public void ReadXml(XmlReader reader)
        {
            // Clears first so that a read replaces the contents; an empty element therefore leaves
            // the list empty.
            Clear();

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Loops until the closing tag that carries the collection's own name, so the reader
            // must start on that element's opening tag.
            while (reader.LocalName != _collectionName)
            {
                if (reader.LocalName == RangeElementName)
                {
                    // The lambda lets the helper route content it does not recognise to
                    // SerialisableObject.ReadUnknownElement; a null result is dropped rather than
                    // added.
                    var range = Workbook.ReadRangeElementWithName(reader, RangeElementName
                                                                                                , r => SerialisableObject.ReadUnknownElement(this, r));
                    if (range != null)
                    {
                        Add(range);
                    }
                }
                else
                {
                    // Elements other than rangeItem are skipped whole, including their subtrees.
                    reader.Skip();
                }
            }
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            // An empty collection writes no element at all, so whoever reads the parent must treat
            // a missing element as an empty list.
            if (Count == 0)
            {
                return;
            }

            writer.WriteStartElement(_collectionName);

            foreach (var range in this)
            {
                Workbook.WriteRangeElementWithName(writer, range, RangeElementName);
            }
            writer.WriteEndElement();
        }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        public XmlSchema GetSchema()
        {
            return null;            
        }
    }
}
