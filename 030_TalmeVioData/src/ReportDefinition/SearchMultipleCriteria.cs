/*
 * Groups several Search set functions under one Combinator, And by default. It stores them as a
 * searchmultiplecriteria element with a combinator attribute, a searches child holding the list,
 * and the inherited set-function data.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SearchMultipleCriteria : SetFunction
    {
        /// <summary>
        /// Only the constructor assigns this list, so the same instance is kept for the object's
        /// life.
        /// </summary>
        public List<Search> Searches { get; private set; }
        public LogicalTypes Combinator { get; set; }

        public SearchMultipleCriteria() : base()
        {
            Searches = new List<Search>();
            Combinator = LogicalTypes.And;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("searchmultiplecriteria");
            writer.WriteAttributeString("combinator", ((int)Combinator).ToString(CultureInfo.InvariantCulture));

            Searches.WriteXml(writer, "searches", false);

            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "searchmultiplecriteria")
                throw new Exception("Unexpected Node");

            // Read before the attribute loop moves the reader off the element.
            bool isempty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "combinator":
                        // The combinator is the integer value of LogicalTypes, parsed with the
                        // invariant culture as it was written.
                        Combinator = (LogicalTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isempty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // Ends only at the closing tag. The searches child fills the list, setfunc goes to the
            // base class, and anything else is skipped.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "searchmultiplecriteria":
                        reader.Read();
                        return;
                    case "searches":
                        Searches.ReadXml(reader, "searches", "search");
                        break;
                    case "setfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
