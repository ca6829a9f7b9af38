/*
 * Supplies the shared XML pieces for client sorting, ranking and filtering sets. Each
 * WriteXmlElements overload writes one part: the level, the axis, the tuple lookup, the sorting,
 * the ranking or the filter. A derived class builds its element by casting itself to each
 * interface in turn, which also picks the overload unambiguously. ReadTuple reads a tuple either
 * in the tuple's own object form or as a list of string variables converted to member selections.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;
using MDX = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
    public abstract class ClientSetBase : SerialisableObject
    {
        protected void WriteXmlElements(XmlWriter writer, IChildrenUnderParentClientSet set) => writer.WriteElementString("level", set.Level);
        /// <summary>
        /// Axis enums are written as invariant-culture integers, so the readers'
        /// ReadElementContentAsInt parses them regardless of locale.
        /// </summary>
        protected void WriteXmlElements(XmlWriter writer, IAxisClientSet set) => writer.WriteElementString("axis", ((int)set.Axis).ToString(System.Globalization.CultureInfo.InvariantCulture));
        protected void WriteXmlElements(XmlWriter writer, ITupleLookupClientSet set)
        {
            // The tuple and its position are optional: the null-conditional calls skip them when
            // the tuple is not a SerialisableObject or no position variable is set.
            writer.WriteElementString("tupleaxis", ((int)set.TupleAxis).ToString(System.Globalization.CultureInfo.InvariantCulture));
            (set.Tuple as SerialisableObject)?.WriteXml(writer);
            (set.TuplePosition as IVariable)?.WriteXml(writer, "tuplepos");
        }

        protected void WriteXmlElements(XmlWriter writer, IClientSorting set) => (set.Direction as IVariable).WriteXml(writer, "dir");

        protected void WriteXmlElements(XmlWriter writer, IClientRanking set)
        {
                (set.IsTop as IVariable).WriteXml(writer, "istop");
                (set.Count as IVariable).WriteXml(writer, "count");
                // RankBy follows the two variables; the readers match by name, so the order is not
                // required.
                writer.WriteElementString("rankBy", ((int)set.RankBy).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// op and value are always written; value2 is skipped when Value2 is not an IVariable, for
        /// example when it is null.
        /// </summary>
        protected void WriteXmlElements(XmlWriter writer, IClientFilter set)
        {
            (set.Operator as IVariable).WriteXml(writer, "op");
            (set.Value as IVariable).WriteXml(writer, "value");
            (set.Value2 as IVariable)?.WriteXml(writer, "value2");
        }

        /// <summary>
        /// Object style hands the reader to the tuple's own ReadXml; any other style string,
        /// including the default list, collects the tuple's child variables and replaces its
        /// selections.
        /// </summary>
        protected static void ReadTuple(XmlReader reader, Func<XmlReader, object> readUnknownElement, string tuplestyle, MDX.Tuple tuple)
        {
            if (tuplestyle == "object")
            {
                ((SerialisableObject)tuple).ReadXml(reader);
                return;
            }
            var Tuple = new List<IVariable<string>>();
            ReadTuple(reader, Tuple, readUnknownElement);
            tuple.Selections.Clear();
            // Dimensionality is reset along with the selections, so nothing from the previous
            // content survives the rebuild.
            tuple.Dimensionality = null;
            foreach (var s in Tuple)
            {
                // Example: two string variables with values A and B become two members with
                // UniqueName A and B, in document order; each value is taken at read time.
                tuple.Selections.Add(new MDX.Member() { UniqueName = s.Value });
            }
        }

        /// <summary>
        /// The list is cleared first so that a reused list never carries entries from an earlier
        /// tuple.
        /// </summary>
        private static void ReadTuple(XmlReader reader, List<IVariable<string>> Tuple, Func<XmlReader, object> readUnknownElement)
        {
            if (reader.LocalName != "tuple")
            {
                throw new Exception("Unexpected Node");
            }
            Tuple.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (true)
            {
                // The closing tuple tag ends the loop; the check uses the local name only.
                if (reader.LocalName == "tuple")
                {
                    reader.Read();
                    break;
                }
                // Children that are not string variables are consumed by the callback and dropped.
                if (readUnknownElement(reader) is IVariable<string> v)
                {
                    Tuple.Add(v);
                }
            }
        }
    }
}
