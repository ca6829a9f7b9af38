/*
 * Marks chart points as subtotals on waterfall and waterfall-variance charts and keeps a table of
 * integer counts keyed by string, which is saved to and loaded from the report XML. The
 * constructor gives the base class the element name and creates the dictionary once. Because the
 * setter is private, ReadXml clears and refills that same instance. ReadXml expects the reader to
 * be on the subtotalruleaction element and leaves it positioned after that element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// Maps all members to a Subtotal except the last 'n'.
    /// </summary>
    public class SubtotalRuleAction : RuleActionBase, IIbcsFormattingRuleAction, IPointTypeRuleAction
    {
        public SubtotalRuleAction()
            : base("subtotalruleaction")
        {
            SubtotalCounts = new Dictionary<string, int>();
        }

        /// <summary>
        /// All other chart types return None, so the subtotal point type applies only to the two
        /// waterfall kinds.
        /// </summary>
        public BusinessChart.PointTypes GetPointType(BusinessChartPart.ChartTypes chartType)
        {
            if (chartType == BusinessChartPart.ChartTypes.Waterfall || chartType == BusinessChartPart.ChartTypes.WaterfallVariance)
            {
                return BusinessChart.PointTypes.Subtotal;
            }

            return BusinessChart.PointTypes.None;
        }

        public Dictionary<string, int> SubtotalCounts { get; private set; }

        /// <summary>
        /// Write to the report format
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subtotalruleaction");

            // Keys are written unchanged and counts as invariant-culture integers, so ReadXml can
            // parse them back whatever the current locale.
            SubtotalCounts.WriteXml(writer, "subtotalcounts", "subtotal",
                k => k,
                i => i.ToString(CultureInfo.InvariantCulture), false);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Read from the report format
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subtotalruleaction")
            {
                throw new Exception("Unexpected Node");
            }

            bool empty = reader.IsEmptyElement;

            // The dictionary is cleared before the empty-element check, so an empty element still
            // removes counts left from an earlier read.
            SubtotalCounts.Clear();

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // The loop reads child elements until it reaches the closing subtotalruleaction tag,
            // and unexpected children are skipped whole.
            for (;;)
            {
                switch (reader.LocalName)
                {
                    case "subtotalruleaction":
                        reader.Read();
                        return;

                    case "subtotalcounts":
                        // int.Parse throws if a count is not an invariant-culture integer.
                        SubtotalCounts.ReadXml(reader, "subtotalcounts", "subtotal",
                            k => k,
                            s => int.Parse(s, CultureInfo.InvariantCulture));
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
