using System;
using System.Xml;

namespace TalmeVio.BulkConnectionEditor
{
    /// <summary>
    /// A class to add a WriteShallowNode method for XmlWriter.
    /// </summary>
    public static class XmlWriterExtension
    {
        /// <summary>
        /// Copies the current reader node to writer without copying its children.  If the node is an element, then it is opened but not closed.
        /// </summary>
        /// <param name="writer">An <see cref="XmlWriter"/> instance for writing XML to the stream.</param>
        /// <param name="reader">An <see cref="XmlReader"/> instance from which to copy data.</param>
        public static void WriteShallowNode(this XmlWriter writer, XmlReader reader)
        {
            #region Argument Checking

            // Checks the reader before the writer, so when both are null the reported argument is
            // "reader".
            if (reader == null) throw new ArgumentNullException("reader");
            if (writer == null) throw new ArgumentNullException("writer");

            #endregion Argument Checking

            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    // Passing true copies default attributes as well, so values the reader
                    // supplies from a schema or DTD are written out explicitly.
                    writer.WriteAttributes(reader, true);
                    // An element such as <a/> produces no EndElement node, so it must be closed
                    // here or the writer's nesting would stay open.
                    if (reader.IsEmptyElement) writer.WriteEndElement();
                    break;

                case XmlNodeType.Text:
                    writer.WriteString(reader.Value);
                    break;

                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    writer.WriteWhitespace(reader.Value);
                    break;

                case XmlNodeType.CDATA:
                    writer.WriteCData(reader.Value);
                    break;

                case XmlNodeType.EntityReference:
                    writer.WriteEntityRef(reader.Name);
                    break;

                case XmlNodeType.XmlDeclaration:
                case XmlNodeType.ProcessingInstruction:
                    // An XML declaration is written as a processing instruction named "xml"; the
                    // writer can reject this when it has already written its own declaration.
                    writer.WriteProcessingInstruction(reader.Name, reader.Value);
                    break;

                case XmlNodeType.DocumentType:
                    writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), reader.GetAttribute("SYSTEM"), reader.Value);
                    break;

                case XmlNodeType.Comment:
                    writer.WriteComment(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    // The full form always writes a separate closing tag, which keeps elements
                    // that had content in the source from becoming self-closing.
                    writer.WriteFullEndElement();
                    break;
            }
        }
    }
}
