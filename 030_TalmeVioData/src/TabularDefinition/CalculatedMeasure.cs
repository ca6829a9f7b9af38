/*
 * Models a measure defined by a DAX expression on a named table and writes and reads it as a
 * calcmeasure XML element. WriteXml puts tablename and caption in attributes, writes the Dax
 * variable as a child named dax, then writes the base class's column element. ReadXml expects the
 * reader on the start tag, clears state, reads the attributes, then loops over children until its
 * own end tag.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Diagnostics;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// A calculated column containing an arbitrary dax expression
    /// </summary>
    [DebuggerDisplay("Calc : {TableName} - {Dax}")]
    public class CalculatedMeasure : MeasureColumn
    {
        public IVariable<string> Dax { get; set; }

        internal CalculatedMeasure()
            : base()
        {
        }

        /// <summary>
        /// The column name passed to the base is null; the measure is identified by its table and
        /// DAX text, which is wrapped in a StringVariable.
        /// </summary>
        public CalculatedMeasure(string tableName, string dax, string caption)
            : base(tableName, null)
        {
            Dax = new StringVariable(dax);
            Caption = caption;
        }

        public override void Clear()
        {
            base.Clear();

            Dax = null;
            Caption = null;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("calcmeasure");
            writer.WriteAttributeString("tablename", TableName);
            writer.WriteAttributeString("caption", Caption);
            // Dax must be non-null here; Clear and the internal constructor leave it null until
            // ReadXml or a caller sets it.
            Dax.WriteXml(writer, "dax");
            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "calcmeasure")
                throw new System.Exception("Unexpected Node");

            Clear();

            // Read before walking the attributes, because once the reader sits on an attribute
            // node IsEmptyElement reports false.
            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "tablename":
                        TableName = reader.Value;
                        break;
                    case "caption":
                        Caption = reader.Value;
                        break;
                }
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch(reader.LocalName)
                {
                    case "calcmeasure":
                        reader.Read();
                        //END OF NODE, finish
                        return;
                    case "dax":
                        // ReadElementContentAsString leaves the reader on the node after the dax
                        // end tag, so the loop continues without another Read.
                        Dax = new StringVariable(reader.ReadElementContentAsString());
                        continue;
                    case "column":
                        base.ReadXml(reader); //read the remaining properties in the base class
                        continue;
                    default:
                        // Any other child is handed to ReadUnknownElement. Only a variable whose
                        // Name is dax replaces Dax, and the as cast yields null if that variable
                        // is not an IVariable<string>.
                        object nextNode = ReadUnknownElement(reader);
                        if (nextNode is IVariable)
                        {
                            if (((IVariable)nextNode).Name == "dax") Dax = nextNode as IVariable<string>;
                        }
                        break;
                }
            }
        }

    }
}
