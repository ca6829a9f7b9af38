/*
 * Reads a ProClarity briefing book from XML into a caption and pages, and refuses writing. ReadXml
 * takes the DisplayCaption attribute of the BriefingBook3 element, passes each Elements child to
 * the page collection, and returns after the matching end tag.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Import.Proclarity
{
    public class BriefingBook : SerialisableObject
    {
        public string DisplayCaption { get; private set; }
        public PageCollection Pages { get; private set; }


        public BriefingBook()
        {
            Pages = new PageCollection();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "BriefingBook3")
            {
                throw new Exception("Unexpected Node");
            }

            // A self-closing element has no end tag, so the reader just steps past it and the
            // caption stays unset.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "DisplayCaption")
                {
                    DisplayCaption = reader.Value;
                }
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "BriefingBook3":
                        reader.Read();
                        return;
                    case "Elements":
                        Pages.ReadXml(reader);
                        // This skips the Read below, so the node the page collection stops on is
                        // examined rather than passed over.
                        continue;
                }

                reader.Read();
            }
        }

        /// <summary>
        /// ProClarity documents are only imported; they are never written back.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }
    }
}
