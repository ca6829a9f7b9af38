/*
 * Holds how numbers in a report area are shown: an aggregation type, an aggregation function, a
 * pinned slice of member names and a number format string. The DE_ properties turn these settings
 * into the strings the data engine takes. ReadXml and WriteXml stream the settings as a
 * numdispmode element, and LoadXml and AddXml do the same through an XmlDocument. Both readers
 * accept child elements in any order and ignore unknown ones. A pinnedslice element replaces
 * PinnedSlice with a fresh list, and settings missing from the input keep their current values.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model.Reporting;

namespace TalmeVio.Web.Mvc.Model
{
    public class NumberDisplayMode
    {
        public enum AggregationTypes
        {
            None,
            PctByCol,
            PctByRow,
            PctBySlice,
            DiffBySlice
        }

        public enum AggregationFunctions
        {
            Sum,
            Average
        }

        /// <summary>
        /// Defaults to None, for which DE_AggType has no string.
        /// </summary>
        public AggregationTypes AggregationType;
        public AggregationFunctions AggregationFunction;
        /// <summary>
        /// Null until set or read. Both writers treat null like an empty list, so a null list reads
        /// back as an empty list.
        /// </summary>
        public List<string> PinnedSlice;
        /// <summary>
        /// Starts at the shared default, so input without a numberformat element keeps that
        /// default.
        /// </summary>
        public string NumberFormat = MemberHelper.DefaultFormatString;

        // DE: Get the aggregation type as defined by the DataEngine
        public string DE_AggType
        {
            get
            {
                switch (this.AggregationType)
                {
                    case AggregationTypes.PctByCol:
                        return "PERCENT_OF_COLS";
                    case AggregationTypes.PctByRow:
                        return "PERCENT_OF_ROWS";
                    case AggregationTypes.PctBySlice:
                        return "PERCENT_OF_SLICE";
                    case AggregationTypes.DiffBySlice:
                        return "DIFFERENCE_FROM_SLICE";
                    // None and any value outside the enum end up here, so read this only when a
                    // real aggregation is set.
                    default:
                        throw new Exception("Unknown AggregationType");
                }
            }
        }

        // DE: Get the aggregation function as defined by the DataEngine
        public string DE_AggFunc
        {
            get
            {
                switch (this.AggregationFunction)
                {
                    case AggregationFunctions.Sum:
                        return "SUM";
                    case AggregationFunctions.Average:
                        return "AVERAGE";
                    default:
                        throw new Exception("Unknown AggregationFuntion");
                }
            }
        }

        // DE: slice members are joined together using 0x01 in DataEngine
        public string DE_AggSlice
        {
            get
            {
                string result = "";
                string sep = "";
                // The separator is empty before the first member, so it only goes between members.
                // For example, ["A","B","C"] gives "A", then A+sep+B, then A+sep+B+sep+C, with two
                // separators in all. An empty list gives an empty string.
                foreach(string s in this.PinnedSlice)
                {
                    result = result + sep + s;
                    sep = Convert.ToChar(1).ToString();
                }
                return result;
            }
        }

        public NumberDisplayMode(XmlNode node)
        {
            LoadXml(node);
        }

        public NumberDisplayMode()
        {
        }

        public void ReadXml(XmlReader reader)
        {
            // Expects the reader on the numdispmode start tag. It returns with the reader past the
            // matching end tag, or past the element itself when the element is empty.
            if (reader.LocalName != "numdispmode")
                throw new Exception("Unexpected Node");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Each case either consumes a whole child element or steps past the end tag and
            // returns, so the reader is on the next sibling or the closing tag each time the
            // switch runs. Unknown nodes, including whitespace, are skipped. The break only leaves
            // the switch, not the loop.
            while(true)
                switch (reader.LocalName)
                {
                    case "numdispmode":
                        reader.Read();
                        return;
                    case "aggtype":
                        AggregationType = Enum.ParseEnum<NumberDisplayMode.AggregationTypes>(reader.ReadElementContentAsString());
                        continue;
                    case "aggfunc":
                        AggregationFunction = Enum.ParseEnum<NumberDisplayMode.AggregationFunctions>(reader.ReadElementContentAsString());
                        continue;
                    case "numberformat":
                        NumberFormat = reader.ReadElementContentAsString();
                        continue;
                    case "pinnedslice":
                        PinnedSlice = new List<string>();
                        // A <pinnedslice/> has no end tag, so a single Read steps past it.
                        // Otherwise each child's text is read until the pinnedslice end tag, and
                        // the Read below steps past that tag.
                        if(!reader.IsEmptyElement)
                        {
                            reader.Read();
                            while(reader.LocalName != "pinnedslice")
                                PinnedSlice.Add(reader.ReadElementContentAsString());
                        }
                        reader.Read();
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("numdispmode");
            writer.WriteElementString("aggtype", AggregationType.ToString());
            writer.WriteElementString("aggfunc", AggregationFunction.ToString());
            writer.WriteElementString("numberformat", NumberFormat);
            // WriteXml names slice children "name" while AddXml uses "member"; ReadXml and LoadXml
            // take children of any name.
            writer.WriteStartElement("pinnedslice");
            if(PinnedSlice != null)
                foreach(string pinned in PinnedSlice)
                    writer.WriteElementString("name", pinned);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the same layout from a DOM node; every element child of pinnedslice counts,
        /// whatever its name.
        /// </summary>
        public void LoadXml(XmlNode node)
        {
            // Only direct children are examined, and when an element repeats, the last one wins.
            if (node.Name != "numdispmode")
                throw new Exception("Invalid node type");
            foreach (XmlNode child in node.ChildNodes)
                switch (child.Name)
                {
                    case "aggtype":
                        AggregationType = Enum.ParseEnum<NumberDisplayMode.AggregationTypes>(child.InnerText);
                        break;
                    case "aggfunc":
                        AggregationFunction = Enum.ParseEnum<NumberDisplayMode.AggregationFunctions>(child.InnerText);
                        break;
                    case "numberformat":
                        NumberFormat = child.InnerText;
                        break;
                    case "pinnedslice":
                        XmlNodeList memberNodes = child.SelectNodes("./*");
                        PinnedSlice = new List<string>();
                        for (int i = 0; i < memberNodes.Count; i++)
                            PinnedSlice.Add(memberNodes[i].InnerText);
                        break;
                    default:
                        break;
                }
        }

        /// <summary>
        /// Builds the same layout as WriteXml under a new numdispmode element and appends it as the
        /// last child of NodeToAddTo. AppendChild requires doc to be the document that owns
        /// NodeToAddTo.
        /// </summary>
        public void AddXml(XmlDocument doc, XmlNode NodeToAddTo)
        {
            XmlNode report = doc.CreateElement("numdispmode");
            
            XmlNode member = doc.CreateElement("aggtype");
            member.InnerText = this.AggregationType.ToString();
            report.AppendChild(member);

            member = doc.CreateElement("aggfunc");
            member.InnerText = this.AggregationFunction.ToString();
            report.AppendChild(member);

            member = doc.CreateElement("numberformat");
            member.InnerText = this.NumberFormat;
            report.AppendChild(member);

            XmlNode pinnedslice = doc.CreateElement("pinnedslice");
            report.AppendChild(pinnedslice);
            if(this.PinnedSlice != null)
                foreach (string pinned in this.PinnedSlice)
                {
                    member = doc.CreateElement("member");
                    member.InnerText = pinned;
                    pinnedslice.AppendChild(member);
                }

            NodeToAddTo.AppendChild(report);
        }
    }
}
