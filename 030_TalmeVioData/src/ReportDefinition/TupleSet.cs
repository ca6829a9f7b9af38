/*
 * A selection item that is also a mutable list of tuples. Every list operation is forwarded to an
 * inner TupleCollection. Clear additionally drops the dimensionality. WriteXml puts the unique
 * name, caption and member mode in attributes of a "tupleset" element, followed by the tuples and
 * the optional dimensionality, and ReadXml reads the same layout back. CopyFrom rebuilds the
 * tuples from cloned selections instead of sharing them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class TupleSet : SelectionItem, IList<Tuple>
    {
        private TupleCollection _tuples;
        public TupleSet()
        {
            // ReadXml hands elements named "tuples" to this collection.
            _tuples = new TupleCollection("tuples");
        }

        public string[] Dimensionality { get; set; }

        public CustomSelectionItem.MemberModes? CustomSelectionItemMemberMode { get; set; }

        #region IList Implementation
        public int IndexOf(Tuple item)
        {
            return _tuples.IndexOf(item);
        }

        public void Insert(int index, Tuple item)
        {
            _tuples.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _tuples.RemoveAt(index);
        }

        public Tuple this[int index]
        {
            get => _tuples[index];
            set => _tuples[index] = value;
        }

        public void Add(Tuple item)
        {
            _tuples.Add(item);
        }

        /// <summary>
        /// Dimensionality is reset as well, so a cleared set carries no leftover dimension names.
        /// </summary>
        public void Clear()
        {
            _tuples.Clear();
            Dimensionality = null;
        }

        public bool Contains(Tuple item)
        {
            return _tuples.Contains(item);
        }

        public void CopyTo(Tuple[] array, int arrayIndex)
        {
            _tuples.CopyTo(array, arrayIndex);
        }

        public int Count => _tuples.Count;

        public bool IsReadOnly => false;

        public bool Remove(Tuple item)
        {
            return _tuples.Remove(item);
        }

        public IEnumerator<Tuple> GetEnumerator()
        {
            return _tuples.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tupleset");

            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // A null mode is written as an empty attribute and read back as null.
            writer.WriteAttributeString("custSelItemMemMode", CustomSelectionItemMemberMode == null ? "" : ((int)CustomSelectionItemMemberMode).ToString(System.Globalization.CultureInfo.InvariantCulture));

            _tuples.WriteXml(writer);

            if (Dimensionality != null)
            {
                Dimensionality.WriteXml(writer, "dimensionality", "dimensionalityitem");
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the tupleset start tag and consumes through its end tag. Unknown
        /// attributes and unknown child elements are ignored.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tupleset")
                throw new Exception("Unexpected Node");

            // Captured before the attribute loop, because IsEmptyElement reports false once the
            // reader is on an attribute.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value; break;
                    case "cap":
                        Caption = reader.Value; break;

                    case "custSelItemMemMode":
                        if (reader.Value.IsNullOrEmpty())
                        {
                            CustomSelectionItemMemberMode = null;
                        }
                        else
                        {
                            CustomSelectionItemMemberMode = (CustomSelectionItem.MemberModes)(int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "tupleset":
                        reader.Read();
                        return;

                    case "tuples":
                        _tuples.ReadXml(reader);
                        break;

                    case "dimensionality":
                        List<string> dimes = new List<string>();
                        dimes.ReadXml(reader, "dimensionality", "dimensionalityitem");
                        // An empty list is stored as null, matching WriteXml, which writes no
                        // dimensionality element for null.
                        Dimensionality = (dimes.Count > 0) ? dimes.ToArray() : null;
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Dimensionality is copied into a new array. Each source tuple is rebuilt as a new Tuple
        /// holding cloned selections. Only the selections are carried over, so the per-tuple
        /// Dimensionality stays null on the copies. The unique name and caption are not touched.
        /// </summary>
        internal void CopyFrom(TupleSet tupleSet)
        {
            if (tupleSet.Dimensionality == null)
            {
                Dimensionality = null;
            }
            else
            {
                Dimensionality = new string[tupleSet.Dimensionality.Length];
                tupleSet.Dimensionality.CopyTo(Dimensionality, 0);
            }

            CustomSelectionItemMemberMode = tupleSet.CustomSelectionItemMemberMode;

            _tuples.Clear();
            foreach (var tup in tupleSet._tuples)
            {
                var nt = new Tuple();
                foreach (var item in tup.Selections)
                {
                    nt.Selections.Add(SelectionItem.Clone(item));
                }
                _tuples.Add(nt);
            }
        }
    }
}
