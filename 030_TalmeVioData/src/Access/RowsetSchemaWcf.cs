/*
 * A RowsetSchema whose XML form adds a wrapper element around the rowsetschema element, with
 * reading adjusted to step through that wrapper.
 */
using System.Xml;
using System.Xml.Serialization;

namespace TalmeVio.Data.Access
{
    public class RowsetSchemaWcf : RowsetSchema
    {
        public static RowsetSchemaWcf FromRowsetSchema(RowsetSchema schema)
        {
            RowsetSchemaWcf result = new RowsetSchemaWcf();
            foreach (RowsetSchemaColumn col in schema)
            {
                // Columns are cloned, so the result does not share column objects with the source
                // schema.
                result.Add((RowsetSchemaColumn) col.Clone());
            }

            return result;
        }
        
        public override void ReadXml(XmlReader reader)
        {
            // The two reads move from the current element through the wrapper start tag onto
            // rowsetschema, assuming no whitespace nodes lie between them.
            reader.Read();
            reader.Read();

            base.ReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("wrapper");

            base.WriteXml(writer);

            writer.WriteEndElement();
        }
    }
}
