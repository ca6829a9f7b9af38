/*
 * Member names one member by its unique name so it can be added to a selection. Its XML holds only
 * the unique name, so Caption and IsValid are not saved and must be restored by other means after
 * reading. ToString uses the caption and falls back to the unique name when no caption is set.
 */
using System;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Identifies a member acccording to its name to be added to a selection.
	/// </summary>
    public class Member : SelectionItem
    {
        /// <summary>
        /// Empty constructor for unpickling.
        /// </summary>
        public Member()
        {
        }

        /// <summary>
        /// Set by callers and carried over by CopyFrom, but never written to or read from XML.
        /// </summary>
        public bool IsValid { get; set; }



		/// <summary>
		/// Initialise this instance usign another instance.
		/// </summary>
        public void CopyFrom(Member source)
        {
			Caption = source.Caption;
			UniqueName = source.UniqueName;
			IsValid = source.IsValid;
        }

		/// <summary>
		/// The caption of the member.
		/// </summary>
		/// <returns></returns>
        public override string ToString()
        {
            // Only a null caption falls back; an empty caption is returned as is.
            return Caption ?? UniqueName;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("member");
            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader must start on the member tag. An empty element leaves UniqueName unchanged,
        /// unknown children are skipped, and the closing tag is consumed before returning.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "member") throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "member":
                        {
                            reader.Read();
                            return;
                        }
                    case "uniquename":
                        {
                            UniqueName = reader.ReadElementContentAsString();
                            break;
                        }
                    default:
                        {
                            reader.Skip();
                            break;
                        }
                }
            }
        }
    }
}
