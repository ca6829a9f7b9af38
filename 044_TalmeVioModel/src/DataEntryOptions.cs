/*
 * Holds workbook-level data-entry settings and round-trips them through XML. The settings are an
 * enable flag, two validation groups (hard and soft), each with a flag, a boolean check variable
 * and a message variable, and two trigger ranges. WriteXml emits a "dataentryoptions" element: the
 * flags are always written, while variables and ranges are written only when non-null. ReadXml
 * consumes the same element by dispatching child elements on their local name, passing anything
 * else to ReadUnknownElement and keeping the result only if it is a variable with a known Name.
 * Properties whose elements are absent keep the values the instance already had.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class DataEntryOptions : SerialisableObject, ISerialisableObject
    {
        public DataEntryOptions()
        {
        }


        public bool EnableDataEntry { get; set; }


        public bool IsWorkbookValidated { get; set; }
        /// <summary>
        /// The check and message variables are written under fixed names such as
        /// "validateworkbookcheck", and on read they are matched back by var.Name, so the name
        /// passed to WriteXml is what links each variable to its property.
        /// </summary>
        public IVariable<bool> ValidateWorkbookCheck { get; set; }
        public IVariable<string> ValidateWorkbookMessage { get; set; }

        public bool IsWorkbookSoftValidated { get; set; }
        public IVariable<bool> ValidateWorkbookSoftCheck { get; set; }
        public IVariable<string> ValidateWorkbookSoftMessage { get; set; }

        public Range SaveTriggerRange { get; set; }
        public Range PostSaveTriggerRange { get; set; }


        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dataentryoptions");
            writer.WriteElementString("enabledataentry", BoolToString(EnableDataEntry));

            writer.WriteElementString("isworkbookvalidated", BoolToString(IsWorkbookValidated));
            // A null variable is left out of the XML entirely, so reading that XML later leaves
            // the matching property untouched rather than clearing it.
            if (ValidateWorkbookCheck != null)
                ValidateWorkbookCheck.WriteXml(writer, "validateworkbookcheck");
            if (ValidateWorkbookMessage != null)
                ValidateWorkbookMessage.WriteXml(writer, "validateworkbookmessage");

            writer.WriteElementString("isworkbooksoftvalidated", BoolToString(IsWorkbookSoftValidated));
            if (ValidateWorkbookSoftCheck != null)
                ValidateWorkbookSoftCheck.WriteXml(writer, "validateworkbooksoftcheck");
            if (ValidateWorkbookSoftMessage != null)
                ValidateWorkbookSoftMessage.WriteXml(writer, "validateworkbooksoftmessage");

            if (SaveTriggerRange != null)
                Workbook.WriteRangeElementWithName(writer, SaveTriggerRange, "savetriggerrange");
            if (PostSaveTriggerRange != null)
                Workbook.WriteRangeElementWithName(writer, PostSaveTriggerRange, "postsavetriggerrange");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must already be positioned on this element's start tag; any other node
            // throws.
            if (reader.LocalName != "dataentryoptions")
                throw new Exception("Unexpected Node");

            // Captured before walking the attributes, because after MoveToNextAttribute the reader
            // sits on an attribute node rather than on the element.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
            }

            // For a self-closing element, consume it and return with every property unchanged.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // This loop ends only when the closing "dataentryoptions" tag is reached, so every
            // case must move the reader past the element it handles or the same node would be
            // dispatched forever.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "dataentryoptions":
                        // Step past the end tag so the caller resumes at the next sibling.
                        reader.Read();
                        return;
                    case "enabledataentry":
                        // ReadElementContentAsString returns the text and moves past the end tag,
                        // so continue re-dispatches on the following element.
                        EnableDataEntry = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "isworkbookvalidated":
                        IsWorkbookValidated = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "isworkbooksoftvalidated":
                        IsWorkbookSoftValidated = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "savetriggerrange":
                        SaveTriggerRange = Workbook.ReadRangeElementWithName(reader, "savetriggerrange", ReadUnknownElement);
                        continue;
                    case "postsavetriggerrange":
                        PostSaveTriggerRange = Workbook.ReadRangeElementWithName(reader, "postsavetriggerrange", ReadUnknownElement);
                        continue;
                    default:
                        // The cast with "as" yields null when the generic type differs, so a
                        // string variable named "validateworkbookcheck" sets ValidateWorkbookCheck
                        // to null. Non-variable results and unknown names are discarded.
                        if (ReadUnknownElement(reader) is IVariable var)
                        {
                            switch (var.Name)
                            {
                                case "validateworkbookcheck":
                                    ValidateWorkbookCheck = var as IVariable<bool>;
                                    break;
                                case "validateworkbookmessage":
                                    ValidateWorkbookMessage = var as IVariable<string>;
                                    break;
                                case "validateworkbooksoftcheck":
                                    ValidateWorkbookSoftCheck = var as IVariable<bool>;
                                    break;
                                case "validateworkbooksoftmessage":
                                    ValidateWorkbookSoftMessage = var as IVariable<string>;
                                    break;
                            }
                        }
                        continue;
                }
            }
        }

    }
}
