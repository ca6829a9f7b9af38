/*
 * An ordered list of MemberInfo values that also carries a unique name and a list of property
 * names. It reads and writes itself as a "memberinfolist" XML element whose children are
 * memberinfo elements, each handled by MemberInfo's own ReadXml and WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    public class MemberInfoList : List<MemberInfo>, ISerialisableObject, IXmlSerializable
    {
        public MemberInfoList()
        {
        }

        public MemberInfoList(string uniqueName)
        {
            UniqueName = uniqueName;
        }

        public MemberInfoList(string uniqueName, List<string> properties)
        {
            UniqueName = uniqueName;
            Properties = properties;
        }

        public MemberInfoList(string uniqueName, List<string> properties, int capacity) : base(capacity)
        {
            UniqueName = uniqueName;
            Properties = properties;
        }

        public string UniqueName { get; set; }
        public List<string> Properties { get; set; }


        #region Serialisation

        public string Xml
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void LoadXml(string Path)
        {
            throw new NotImplementedException();
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "memberinfolist")
            {
                return;
            }

            // Reading replaces all state: items and both properties are reset first, so an
            // attribute missing from the XML leaves UniqueName or Properties null.
            Clear();
            UniqueName = null;
            Properties = null;
            bool isEmpty = reader.IsEmptyElement;

            //// Read the attributes
            while (reader.MoveToNextAttribute())
            {
                switch (reader.LocalName)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "ps":
                        // The comma-separated value is split, trimmed and cleared of blanks, e.g.
                        // " a, ,b" gives ["a","b"]; an empty value gives an empty list rather than
                        // null.
                        Properties = string.IsNullOrEmpty(reader.Value)
                            ? new List<string>()
                            : reader.Value
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim())
                                .Where(s => s.Length > 0)
                                .ToList();
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            //// Read the child elements
            reader.Read();
            // Runs until the closing memberinfolist tag. Unknown nodes are passed with a plain
            // Read, so their children are walked one by one rather than skipped.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "memberinfolist":
                        reader.Read();
                        return;

                    case "memberinfo":
                        // item is a local variable, so ReadXml's assignment to this updates it.
                        // MemberInfo.ReadXml leaves the reader after the member's end tag, and
                        // continue re-examines that node without another Read.
                        MemberInfo item = new MemberInfo();
                        item.ReadXml(reader);
                        Add(item);
                        continue;

                    default:
                        reader.Read();
                        break;
                }
            }
        }

        public void SaveXml(string Path)
        {
            throw new NotImplementedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("memberinfolist");
            writer.WriteAttributeString("un", UniqueName);
            // A null Properties is written as an empty attribute, which ReadXml turns into an
            // empty list. Names are joined with commas, so ["a","b"] becomes "a,b", and a name
            // containing a comma would read back as two names.
            writer.WriteAttributeString("ps", string.Join(",", Properties ?? new List<string>()));

            foreach (MemberInfo item in this)
            {
                item.WriteXml(writer);
            }

            writer.WriteEndElement();
        }
        #endregion
    }
}
