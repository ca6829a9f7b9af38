/*
 * Holds how a histogram or Pareto chart bins its values, and saves them to and loads them from XML
 * as attributes of one element. WriteXml writes every setting (the number format only when set),
 * with numbers in the invariant culture so a file reads back the same under any locale. ReadXml
 * matches attributes by name and leaves a property whose attribute is missing at its current
 * value. It then moves the reader past the whole element.
 */
using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// How a histogram (or Pareto) chart puts its values into bins, saved as a
    /// "histogramsettings" element.
    /// </summary>
    public class HistogramSettings : SerialisableObject
    {
        public enum BinsTypes
        {
            Automatic,
            Category,
            Manual,
            Number
        }

        public BinsTypes BinsType { get; set; }

        /// <summary>	The bin width when BinsType is Manual. </summary>
        public double BinWidthValue { get; set; }

        /// <summary>	The number of bins when BinsType is Number. </summary>
        public int BinsCountValue { get; set; }

        public bool BinsOverflowEnabled { get; set; }
        public double BinsOverflowValue { get; set; }
        public bool BinsUnderflowEnabled { get; set; }
        public double BinsUnderflowValue { get; set; }

        public bool IsPareto { get; set; }

        public string XAxisNumberFormat { get; set; }
        public bool XAxisNumberFormatLinked { get; set; }

        /// <summary>
        /// The round-trip "R" format with the invariant culture lets double.Parse in ReadXml get
        /// the identical value back, so 0.1 is saved as "0.1" with a dot in every locale.
        /// </summary>
        private static string D(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("histogramsettings");
            // The bin type is stored by name rather than by number, so reordering BinsTypes does
            // not change what saved files mean.
            writer.WriteAttributeString("binstype", BinsType.ToString());
            writer.WriteAttributeString("binwidth", D(BinWidthValue));
            writer.WriteAttributeString("binscount", BinsCountValue.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("overflow", BoolToString(BinsOverflowEnabled));
            writer.WriteAttributeString("overflowvalue", D(BinsOverflowValue));
            writer.WriteAttributeString("underflow", BoolToString(BinsUnderflowEnabled));
            writer.WriteAttributeString("underflowvalue", D(BinsUnderflowValue));
            writer.WriteAttributeString("pareto", BoolToString(IsPareto));
            // When the format is null, no attribute is written, and on load XAxisNumberFormat
            // keeps whatever value it had.
            if (XAxisNumberFormat != null)
                writer.WriteAttributeString("xformat", XAxisNumberFormat);
            writer.WriteAttributeString("xformatlinked", BoolToString(XAxisNumberFormatLinked));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must sit on the histogramsettings start tag; any other node throws before
            // any property changes.
            if (reader.LocalName != "histogramsettings") throw new Exception("Unexpected Node");
            // Read while the reader is still on the element itself, before it moves onto the
            // attributes.
            bool isEmpty = reader.IsEmptyElement;
            // Unknown attributes are passed over. A malformed number throws from Parse, and the
            // properties read before it keep their new values.
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "binstype": BinsType = reader.Value.ParseEnum<BinsTypes>(); break;
                    case "binwidth": BinWidthValue = double.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                    case "binscount": BinsCountValue = int.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                    case "overflow": BinsOverflowEnabled = IsTrue(reader.Value); break;
                    case "overflowvalue": BinsOverflowValue = double.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                    case "underflow": BinsUnderflowEnabled = IsTrue(reader.Value); break;
                    case "underflowvalue": BinsUnderflowValue = double.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                    case "pareto": IsPareto = IsTrue(reader.Value); break;
                    case "xformat": XAxisNumberFormat = reader.Value; break;
                    case "xformatlinked": XAxisNumberFormatLinked = IsTrue(reader.Value); break;
                }
            // Moves off the attributes past the start tag; for an empty element this already
            // leaves the reader after it, so the method returns.
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement) reader.Skip();
            // Consumes the end tag once any child nodes have been skipped, leaving the reader on
            // whatever follows the element.
            reader.Read();
        }
    }
}
