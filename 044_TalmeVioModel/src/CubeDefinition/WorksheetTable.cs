/*
 * Describes a data source that is a rectangular worksheet range with an optional header row, plus
 * a map from field names to integers and the inherited field list. The header and data ranges are
 * computed from TableRange each time they are read. Serialisation writes hasheaders as an
 * attribute and the range, optional field map and fields as child elements, and reading accepts
 * those children in any order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class WorksheetTable : Table
    {
        public Range TableRange { get; set; }
        public bool HasHeaders { get; set; }
        public Range HeaderRange
        {
            get
            {
                if (HasHeaders)
                {
                    // The header is the first row across all columns: a TableRange starting at row
                    // 3, column 2 with 10 rows and 4 columns gives cells (3,2) to (3,5).
                    return this.TableRange.Worksheet.Cells[this.TableRange.Row, this.TableRange.Column, this.TableRange.Row, this.TableRange.Column + (this.TableRange.ColumnCount - 1)];
                }
                return null;
            }
        }
        public Range DataRange
        {
            get
            {
                if (HasHeaders)
                {
                    // The data is every row after the header: the same 10-by-4 range at (3,2)
                    // gives cells (4,2) to (12,5).
                    return this.TableRange.Worksheet.Cells[this.TableRange.Row + 1, this.TableRange.Column, this.TableRange.Row + (this.TableRange.RowCount - 1), this.TableRange.Column + (this.TableRange.ColumnCount - 1)];
                }
                // Without headers the whole table range is data, and HeaderRange is null.
                return TableRange;
            }
        }
        public Dictionary<String, int> FieldNameMap { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("worksheettable");
            writer.WriteAttributeString("hasheaders", BoolToString(HasHeaders));
            writer.WriteStartElement("tablerange");
            Workbook.WriteRangeElement(writer, this.TableRange, false);
            writer.WriteEndElement();
            // The fieldmap element is written only when a map exists; keys are written as they are
            // and values as decimal text.
            if (this.FieldNameMap != null)
            {
                this.FieldNameMap.WriteXml(writer, "fieldmap", "field", (String s) => s, (Int32 i) => i.ToString(), false);
            }
            this.Fields.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "worksheettable") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "hasheaders":
                        HasHeaders = SerialisableObject.IsTrue(reader.Value);
                        break;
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
                    case "worksheettable":
                        reader.Read();
                        return;
                    case "tablerange":
                        reader.Read();
                        // Read enters the tablerange wrapper, ReadUnknownElement reads its child,
                        // and the trailing Read passes the wrapper's end tag; if the result is not
                        // a Range, TableRange becomes null.
                        this.TableRange = this.ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;

                    case "fieldmap":
                        // A fresh dictionary replaces any existing map before the entries are
                        // read, and values are parsed back with Convert.ToInt32.
                        this.FieldNameMap = new Dictionary<string, int>();
                        this.FieldNameMap.ReadXml(reader, "fieldmap", "field", (String s) => s, (String s) => Convert.ToInt32(s));
                        break;

                    case "fields":
                        this.Fields.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
