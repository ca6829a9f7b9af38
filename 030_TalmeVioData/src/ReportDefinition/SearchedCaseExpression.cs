/*
 * Holds a searched CASE calculated member: an ordered list of when/then string pairs and an
 * optional Else. It reads and writes them as a searchedcaseexpr element whose cases child holds
 * one case element per pair. ReadXml handles the scalar children itself and hands the cases
 * element to ReadCases, which rebuilds the list.
 */
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SearchedCaseExpression:CalculatedMember
    {
        /// <summary>
        /// Order is kept as written and read, and duplicate when keys are allowed because this is a
        /// list, not a dictionary.
        /// </summary>
        public List<KeyValuePair<string, string>> Cases { get; private set; } = new List<KeyValuePair<string, string>>();

        public string Else { get; set; }

        public void CopyFrom(SearchedCaseExpression source)
        {
            Caption = source.Caption;
            UniqueName = source.UniqueName;
            SolveOrder = source.SolveOrder;

            // Clearing first makes the copy replace any existing cases rather than append to them.
            Cases.Clear();
            foreach(var item in source.Cases)
            {
                Cases.Add(new KeyValuePair<string, string>(item.Key, item.Value));
            }

            Else = source.Else;

        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("searchedcaseexpr");
            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteElementString("caption", Caption);
            writer.WriteElementString("solveorder", SolveOrder.ToString(CultureInfo.InvariantCulture));

            // A null Else writes no element, and ReadXml then leaves Else as it was.
            if (Else != null)
                writer.WriteElementString("else", Else);

            // The cases element is always written, even when empty, and ReadCases reads it back as
            // an empty list.
            writer.WriteStartElement("cases");
            foreach (KeyValuePair<string, string> kvp in Cases)
            {
                writer.WriteStartElement("case");
                writer.WriteElementString("when", kvp.Key);
                writer.WriteElementString("then", kvp.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "searchedcaseexpr")
                throw new System.Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "searchedcaseexpr":
                        reader.Read();
                        return;
                    case "uniquename":
                        UniqueName = reader.ReadElementContentAsString();
                        break;
                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;
                    case "solveorder":
                        SolveOrder = reader.ReadElementContentAsInt();
                        break;
                    case "else":
                        Else = reader.ReadElementContentAsString();
                        break;
                    case "cases":
                        ReadCases(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Steps through the cases element node by node. When and then values are held until the
        /// closing case tag, which adds the pair and resets both; the closing cases tag ends the
        /// loop. For example, a case holding when A and then B adds (A, B), a case missing its then
        /// adds (A, null), and an empty self-closed case adds nothing because no closing tag is
        /// seen.
        /// </summary>
        void ReadCases(XmlReader reader)
        {
            // this is readxml so we need to start fresh
            Cases.Clear();

            string when = null, then = null;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "cases":
                        // Entered first on the start tag. An empty cases element, or the closing
                        // tag, ends the read after stepping past it.
                        if (!reader.IsStartElement() || reader.IsEmptyElement)
                        {
                            reader.Read();
                            return;
                        }
                        else
                            reader.Read();
                        break;

                    case "case":
                        if (!reader.IsStartElement())
                        {
                            Cases.Add(new KeyValuePair<string, string>(when, then));
                            then = null;
                            when = null;
                        }
                        reader.Read();
                        break;

                    case "when":
                        when = reader.ReadElementContentAsString();
                        break;

                    case "then":
                        then = reader.ReadElementContentAsString();
                        break;

                    default:
                        // Whitespace and other unmatched nodes are stepped over one node at a
                        // time.
                        reader.Read();
                        break;

                }
            }          
        }

    }
}
