using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Use an untyped string as a selection
    /// </summary>
    public class MdxStringSelectionItem : MdxSelectionItem
    {
        /// <summary>
        /// Empty  constructor for reading from disk.
        /// </summary>
        public MdxStringSelectionItem()
        {
        }

        /// <summary>
        /// Initialise the selection to be the MDX specified.
        /// </summary>
        /// <param name="mdx">MDX to use for selection.</param>
        public MdxStringSelectionItem(string mdx)
        {
            // A plain string is wrapped so it serialises the same way as a variable.
            MdxVariable = new StringVariable(mdx);
        }

        public MdxStringSelectionItem(IVariable<string> mdx)
        {
            MdxVariable = mdx;
        }

        /// <summary>
        /// The MDX to use as the selection.
        /// </summary>
        public override string Mdx
        {
            get
            {
                // Null when no variable has been set, such as after the empty constructor.
                return MdxVariable?.Value;
            }
        }

        /// <summary>
        /// MDX variable for use in the selection.
        /// </summary>
        public IVariable<string> MdxVariable { get; set; }


        /// <summary>
		/// Initialise from another instance.
		/// </summary>
        /// <param name="src"></param>
        internal void CopyFrom(MdxStringSelectionItem src)
        {
            Caption = src.Caption;
			// The same variable instance is shared, not copied, so later changes to it show in
			// both items.
			MdxVariable = src.MdxVariable;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("mdxstring");

            // The caption is always written as an attribute; a null caption is written out as the
            // attribute.
            writer.WriteAttributeString("caption", Caption);

			if (MdxVariable != null)
				MdxVariable.WriteXml(writer, "mdx");

			writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "mdxstring") throw new Exception("Unexpected Node");

            // IsEmptyElement must be read before moving onto the attributes.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "caption": { Caption = reader.Value; break; }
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
                if (reader.LocalName == "mdxstring")
				{
					reader.Read();
					return;
				}
				else
				{
					// Every child goes through ReadUnknownElement, and only a variable named "mdx"
					// is kept.
					IVariable v = ReadUnknownElement(reader) as IVariable;
					if (v != null)
					{
						if (v.Name == "mdx")
						{
							MdxVariable = v as IVariable<string>;
						}
					}
				}
            }
        }
    }
}
