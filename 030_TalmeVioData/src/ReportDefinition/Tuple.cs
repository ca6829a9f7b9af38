/*
 * Holds an ordered list of selection items and expands them into every combination of their member
 * names. GetTuples recurses one selection per depth. GetMembers expands each selection, giving a
 * custom item's member list or a plain item's unique name. XML keeps the selections inside a
 * "selections" element, followed by optional dimensionality strings. CopyFrom clones each
 * selection and copies the dimensionality into a new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class Tuple : ReportObject
    {
        public Tuple()
        {
            Selections = new List<SelectionItem>();
        }

        /// <summary>
        /// Null when the parent is not a TupleCollection, for example a tuple not yet added to one.
        /// </summary>
        public TupleCollection Tuples => Parent as TupleCollection;

        /// <summary>
        /// Gets the expansions of a SelectionItem as an IEnumerable collection.
        /// If the item is a CustomSelectionItem it yields each of its members,
        /// otherwise it yields the item's unique name.
        /// </summary>
        private IEnumerable<string> GetMembers(SelectionItem item)
        {
            if (item is CustomSelectionItem si)
            {
                foreach (string m in si.GetMembers())
                {
                    yield return m;
                }
            }
            else
            {
                yield return item.UniqueName;
            }
        }

        public List<SelectionItem> Selections { get; private set; }

        public string[] Dimensionality { get; set; }

        public IEnumerable<string[]> GetTuples()
        {
            foreach (var i in GetTuples(Array.Empty<string>()))
            {
                yield return i;
            }
        }

        /// <summary>
        /// Null selections show as empty text. For example, selections A, null and C give "{A, ,
        /// C}".
        /// </summary>
        public override string ToString()
        {
            return
                "{" +
                StringExtensions.Join(Selections.Select(sel => sel == null ? "" : sel.Caption), ", ")
                + "}";
        }

        /// <summary>
        /// Each level copies the prefix into a new array one longer and fills its last slot with
        /// each member in turn. With selections A (a1, a2) and B (b1), this yields [a1,b1] and then
        /// [a2,b1]. Any selection with no members produces no tuples at all. At the last level the
        /// same array is overwritten for each member, so a caller that keeps tuples must copy each
        /// one before moving on.
        /// </summary>
        private IEnumerable<string[]> GetTuples(string[] members)
        {
            if (Selections.Count == 0)
                yield break;

            var index = members.Length;
            bool isLast = (index == Selections.Count - 1);

            var newmembers = new string[index + 1];
            members.CopyTo(newmembers, 0);

            foreach (var p in GetMembers(Selections[index]))
            {
                newmembers[index] = p;
                if (isLast)
                {
                    yield return newmembers;
                }
                else
                {
                    foreach (var tuple in GetTuples(newmembers))
                        yield return tuple;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tuple");

            writer.WriteStartElement("selections");
            foreach (var item in Selections)
                item.WriteXml(writer);
            writer.WriteEndElement();

            if (Dimensionality != null)
                Dimensionality.WriteXml(writer, "dimensionality", "dimensionalityitem");

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the tuple start tag and consumes through its end tag. Selection
        /// items are recognized only between the selections tags. Other unrecognized elements are
        /// skipped. An empty dimensionality list is stored as null, matching WriteXml, which writes
        /// nothing for null.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tuple")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            bool selectionsRead = false;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "tuple":
                        reader.Read();
                        return;

                    case "selections":
                        // The flag turns on at the opening selections tag and back off at its
                        // closing tag.
                        selectionsRead = !selectionsRead;
                        reader.Read();
                        break;

                    case "dimensionality":
                        List<string> dimes = new List<string>();
                        dimes.ReadXml(reader, "dimensionality", "dimensionalityitem");
                        Dimensionality = (dimes.Count > 0) ? dimes.ToArray() : null;
                        break;

                    default:
                        {
                            // Passes this tuple as the parent of each selection item read.
                            if (selectionsRead && SelectionItem.TryReadSelectionItem(this, reader, out var si))
                            {
                                Selections.Add(si);
                            }
                            else
                            {
                                reader.Skip();
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Selections are cloned through SelectionItem.Clone, and dimensionality is copied element
        /// by element into a new array, so later edits to one tuple do not reach the other.
        /// </summary>
        internal void CopyFrom(Tuple tuple)
        {
            // Clone the selections
            Selections.Clear();
            foreach (var sel in tuple.Selections)
            {
                Selections.Add(SelectionItem.Clone(sel));
            }

            // Copy the string[]
            if (tuple.Dimensionality == null)
            {
                Dimensionality = null;
                return;
            }

            Dimensionality = new string[tuple.Dimensionality.Length];
            for (int i = 0; i < tuple.Dimensionality.Length; i++)
            {
                Dimensionality[i] = tuple.Dimensionality[i];
            }
        }
    }
}
