/*
 * Groups three column collections, for the select clause, the where clause and unused columns, and
 * lets callers reach them by property, by ColumnPositions value or by enumeration. Both the plain
 * and the positioned enumeration yield them in the order select, where, unused. In XML each
 * collection is wrapped in its own element inside columncollectionset, and ReadXml routes each
 * wrapper to the matching collection through ReadColumnCollection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using TalmeVio.Data.ReportDefinition;
using Tuple = System.Tuple;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// A set of column collections containing collections of columns for each section of the query.
    /// </summary>
    public class ColumnCollectionSet : SerialisableObject, IEnumerable<ColumnCollection>
    {
        /// <summary>
        /// The collection of columns for the select clause
        /// </summary>
        public ColumnCollection SelectColumns { get; private set; }

        /// <summary>
        /// The collection of columns for the where clause
        /// </summary>
        public ColumnCollection WhereColumns { get; private set; }

        /// <summary>
        /// The collection of columns for the unused fields
        /// </summary>
        public ColumnCollection UnusedColumns { get; private set; }
        
        /// <summary>
        /// Constructor for the collection,, initialises collections for select, where and unused
        /// </summary>
        public ColumnCollectionSet()
        {
            // Clear is the only place the collections are created, so they are non-null from
            // construction on.
            Clear();
        }

        public void Clear()
        {
            // New instances are assigned rather than emptied, so a reference a caller took earlier
            // to SelectColumns or another collection keeps its old contents after Clear.
            SelectColumns = new ColumnCollection();
            WhereColumns = new ColumnCollection();
            UnusedColumns = new ColumnCollection();
        }

        /// <summary>
        /// Access the column collections based on the defined positions
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public ColumnCollection this[ColumnPositions position]
        {
            get
            {
                switch (position)
                {
                    case ColumnPositions.Select:
                        return SelectColumns;
                    case ColumnPositions.Where:
                        return WhereColumns;
                    case ColumnPositions.Unused:
                        return UnusedColumns;
                    default:
                        // Any position other than Select, Where or Unused, such as an undefined
                        // value cast to ColumnPositions, throws.
                        throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", position, "position"));
                }
            }
        }

        public IEnumerator<ColumnCollection> GetEnumerator()
        {
            yield return SelectColumns;
            yield return WhereColumns;
            yield return UnusedColumns;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Pairs each collection with its position, so the clause a collection belongs to travels
        /// with it.
        /// </summary>
        internal IEnumerable<Tuple<ColumnPositions, ColumnCollection>> GetEnumeratorWithPosition()
        {
            yield return Tuple.Create(ColumnPositions.Select, SelectColumns);
            yield return Tuple.Create(ColumnPositions.Where, WhereColumns);
            yield return Tuple.Create(ColumnPositions.Unused, UnusedColumns);
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("columncollectionset");

            writer.WriteStartElement("selectcolumns");
            SelectColumns.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("wherecolumns");
            WhereColumns.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("unusedcolumns");
            UnusedColumns.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "columncollectionset")
                throw new System.Exception("Unexpected Node");

            // Clearing first means a wrapper missing from the XML leaves an empty collection
            // rather than earlier contents.
            Clear();

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Each case below leaves the reader on the next sibling, which is why the cases
                // continue rather than read again.
                switch (reader.LocalName)
                {
                    case "columncollectionset":
                        reader.Read();
                        //END OF NODE, finish
                        return;
                    case "selectcolumns":
                        ReadColumnCollection(reader, SelectColumns);
                        continue;
                    case "wherecolumns":
                        ReadColumnCollection(reader, WhereColumns);
                        continue;
                    case "unusedcolumns":
                        ReadColumnCollection(reader, UnusedColumns);
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Called with the reader on a wrapper start tag such as selectcolumns, and an empty
        /// wrapper is simply stepped over. Otherwise the reader moves to the first child for the
        /// collection's own ReadXml. The last Read steps over one node, which is the wrapper's end
        /// tag when the collection stops there.
        /// </summary>
        private static void ReadColumnCollection(XmlReader reader, ColumnCollection cols)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            cols.ReadXml(reader);
            reader.Read();
        }
    }
}
