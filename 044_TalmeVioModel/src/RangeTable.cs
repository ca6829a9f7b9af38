/*
 * Describes a table read from a spreadsheet range. It adds three layout flags, all true by
 * default, and an optional relational connection to the inherited range. On save, the base range
 * element is nested inside a rangetable element. Its query members report zero where-clauses and
 * member columns and no custom query text. Connection accepts only null, and PushDownOperations
 * returns null and throws when set.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class RangeTable : RangeContainer, ITableQuery
    {
        public bool DataRangeHasHeaders { get; set; }

        public bool DataRangeReadHiddenCells { get; set; }

        public bool DataColumnsAreVertical { get; set; }

        public RangeTable()
            : base()
        {
            DataRangeHasHeaders = true;
            DataRangeReadHiddenCells = true;
            DataColumnsAreVertical = true;
        }

        #region ITableQuery Members

        public int WhereClauseCount
        {
            get { return 0; }
        }

        public int MemberColumnCount
        {
            get { return 0; }
        }

        public bool SupportsCustomQueryText
        {
            get { return false; }
        }

        public void SetCustomQueryText(string query)
        {
            throw new NotImplementedException();
        }

        public string Comment { get; set; }

        #endregion

        #region IConnectable Members

        public Connection Connection
        {
            get { return null; } 
            // Assigning null is accepted and ignored; any other value throws.
            set { if (value != null) throw new NotImplementedException(); }
        }

        public RelationalConnection RelationalConnection { get; set; }

        #endregion

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
			// Child order is: flags as attributes, then the connection element if one is set, then
			// the base range element.
			writer.WriteStartElement("rangetable");
            writer.WriteAttributeString("hasheaders", SerialisableObject.BoolToString(DataRangeHasHeaders));
			writer.WriteAttributeString("readhidden", SerialisableObject.BoolToString(DataRangeReadHiddenCells));
			writer.WriteAttributeString("colsvert", SerialisableObject.BoolToString(DataColumnsAreVertical));

            if (RelationalConnection != null)
                RelationalConnection.WriteXml(writer);

            base.WriteXml(writer);

			writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "rangetable")
                throw new Exception("Unexpected Node");

			// This must be captured before the attribute loop, because IsEmptyElement is false
			// while the reader sits on an attribute.
			bool empty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "hasheaders":
						DataRangeHasHeaders = SerialisableObject.IsTrue(reader.Value);
						break;
					case "readhidden":
						DataRangeReadHiddenCells = SerialisableObject.IsTrue(reader.Value);
						break;
					case "colsvert":
						DataColumnsAreVertical = SerialisableObject.IsTrue(reader.Value);
						break;
					default:
						break;
				}
			}
			if (empty)	{ reader.Read(); return; }
            reader.Read();	// Move to contents
            // The loop ends only at the closing rangetable tag. Unknown children are skipped
            // whole. An sqlconnection child replaces any existing RelationalConnection with a
            // newly read one.
            while (true)
            {
                switch (reader.LocalName)
                {
                    default:
                        reader.Skip();
                        break;
                    case "rangetable":
                        reader.Read(); // Move to next node
                        return;
                    case "range":
                        // The base reader consumes the range element's attributes and steps past
                        // it, leaving the reader on the next sibling.
                        base.ReadXml(reader);
                        break;
                    case "sqlconnection":
                        RelationalConnection = new RelationalConnection();
                        RelationalConnection.ReadXml(reader);
                        break;
                }
            }
		}

        #region IConnectable Members

        public PushDownOperations PushDownOperations
        {
            get
            {
                return null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion
    }

}
