/*
 * Describes one SQL output area on a worksheet: the cell range holding its formula, the range it
 * outputs to, the query text and its run state. Only the GUID, FormulaSource and OutputRange are
 * written to and read back from XML. Everything else, such as SQL, DataTable and the run flags,
 * exists only in memory. ReadXml restores the saved GUID over the fresh one the constructor
 * creates, and it reads each range by handing its inner element to the base class's
 * ReadUnknownElement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.SqlArea
{
    public class SqlArea : SerialisableObject
    {

        public DataTable DataTable { get; set; }
        public Guid Guid { get; private set;}
        public Range OutputRange { get; set; }
        public List<int> ColumnIndexes { get; set; }
        public List<int> RowIndexes { get; set; }
        public List<string> KeyColumns { get; private set; }
        public string ConnectionString { get; set; }
        public string UpdateTableSql { get; set; }
        public string SQL { get; set; }
        public bool HasRun { get; set; }
        public Range FormulaSource { get; set; }

        /// <summary>
        /// Value of the _params cells when query was last executed (any change results in requiring re-run)
        /// </summary>
        public string LastRunParameters { get; set; }

        /// <summary>
        /// HasRun starts false and both lists start empty, so callers can add to KeyColumns and
        /// FormulaBasedColumns without null checks.
        /// </summary>
        public SqlArea()
        {
            this.HasRun = false;
            this.KeyColumns = new List<string>();
            this.FormulaBasedColumns = new List<string>();
            // New Guid per instance; replaced by the one read from XML when loading.
            this.Guid = Guid.NewGuid();
        }

        /// <summary>
        /// Chains to the default constructor so the lists and a GUID are set up before the formula
        /// range is stored.
        /// </summary>
        public SqlArea(Range formulaSource) : this()
        {
            this.FormulaSource = formulaSource;
        }

        public bool HandleUpdates { get; set; }

        public List<string> FormulaBasedColumns { get; private set; }

        /// <summary>
        /// Flattens a 2-D array of values into FormulaBasedColumns, replacing any previous
        /// contents. Null cells are dropped, and null input leaves the list empty. The outer loop
        /// runs over dimension 0 and the inner loop over dimension 1, honouring non-zero lower
        /// bounds. For example, an array with bounds [1..1, 1..3] holding "A", null, "C" gives
        /// ["A", "C"].
        /// </summary>
        public void SetFormulaBaseColumns(object[,] formulaColumns)
        {
            this.FormulaBasedColumns.Clear();

            if (formulaColumns != null)
            {
                var cols = formulaColumns;
                for (int column = cols.GetLowerBound(0); column <= cols.GetUpperBound(0); column++)
                {
                    for (int row = cols.GetLowerBound(1); row <= cols.GetUpperBound(1); row++)
                    {
                        var col = cols[column, row];
                        if (col != null) this.FormulaBasedColumns.Add(col.ToString());
                    }
                }
            }
        }


        #region ISerializable Members



        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sqlarea");

            writer.WriteElementString("guid",this.Guid.ToString());

            // Each range is wrapped in its own element so ReadXml can tell the formula source from
            // the output range. A range left null is omitted.
            if (this.FormulaSource != null)
            {
                writer.WriteStartElement("formulasource");
                Workbook.WriteRangeElement(writer, this.FormulaSource, false); // Relative
                writer.WriteEndElement();
            }

            if (this.OutputRange != null)
            {
                writer.WriteStartElement("outputrange");
                Workbook.WriteRangeElement(writer, this.OutputRange, false); // Relative
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sqlarea")
            {
                throw new Exception("Unexpected Node");
            }
            bool wasEmpty = reader.IsEmptyElement;

            // No attributes are used, but this loop still moves the reader from the element onto
            // its last attribute before the Read below.
            while (reader.MoveToNextAttribute())
            {
                /* none as of yet */
            }

            if (wasEmpty)
            {
                reader.Read(); // move to next
            }
            else
            {
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "sqlarea":
                            // jump out
                            reader.Read(); // move to element end
                            return;
                        case "guid":
                            // ReadElementContentAsString consumes the whole guid element, leaving
                            // the reader on the next sibling. A malformed value makes the Guid
                            // constructor throw.
                            this.Guid = new Guid(reader.ReadElementContentAsString());
                            break;
                        case "formulasource":
                            // The two Read calls step into the wrapper element and then past the
                            // node that ReadUnknownElement leaves. Any result that is not a Range
                            // becomes null through the as-cast.
                            reader.Read();
                            this.FormulaSource = base.ReadUnknownElement(reader) as Range;
                            reader.Read();
                            break;
                        case "outputrange":
                            reader.Read();
                            this.OutputRange = base.ReadUnknownElement(reader) as Range;
                            reader.Read();
                            break;
                        default:
                            // An unknown node is passed with a single Read, so its children are
                            // visited one by one. The loop ends only at a node named sqlarea.
                            reader.Read();
                            break;
                    }
                }
            }
        }
        #endregion

        public Range OutputRowCount { get; set; }

        public int RowOffset { get; set; }
        public int LastRunRowOffset { get; set; }
    }
}
