/*
 * A selection item naming a set of key tuples: Dimensionality holds one name per tuple position,
 * TupleKeys the tuples, DrilledKeys one key set per position.
 */
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery
{
    public class TupleSetSelectionItem<TKey> : SelectionItem
    {
        public TupleSetSelectionItem()
        {

        }
        public TupleSetSelectionItem(string[] dimensionality, HashSet<TKey[]> keys)
        {
            Dimensionality = dimensionality;
            TupleKeys = keys;
        }

        public string[] Dimensionality { get; set; }
        /// <summary>
        /// Arrays compare by reference here, so two tuples with equal contents still count as
        /// separate entries.
        /// </summary>
        public HashSet<TKey[]> TupleKeys { get; set; }
        public HashSet<TKey>[] DrilledKeys { get; set; }

        /// <summary>
        /// The keys belong to one query run; only the dimensionality is written.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tupleset");
            writer.WriteAttributeString("dimensionality", string.Join("|", Dimensionality ?? new string[0]));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            string dims = reader.GetAttribute("dimensionality");
            // A missing or empty attribute yields an empty array rather than one empty name.
            Dimensionality = string.IsNullOrEmpty(dims) ? new string[0] : dims.Split('|');
            // Skip moves past the whole element, and TupleKeys and DrilledKeys are left as they
            // were.
            reader.Skip();
        }
    }
}
