/*
 * Reads an unrecognised XML element by first trying the default reader and then recognising a list
 * selection item. ReadCustomXml skips any element that neither handles, so the reader still moves
 * past it.
 */
using System.Xml;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public static class DetachedUnknownElementReader
    {
        public static object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            object ret;
            if (!TryReadCustomXml(sender, reader, out ret))
                reader.Skip();
            return ret;
        }

        public static bool TryReadCustomXml(ISerialisableObject sender, XmlReader reader, out object obj)
        {
            if (DefaultUnknownElementReader.TryReadCustomXml(sender, reader, out obj))
                return true;

            // Only a customselectionitem element whose type attribute is listselectionitem is
            // handled here; other types fall through to false.
            if (reader.Name == "customselectionitem" && reader.GetAttribute("type") == "listselectionitem")
            {
                var item = new ListSelectionItem();
                item.ReadXml(reader);
                obj = item;
                return true;
            }

            return false;
        }
    }
}
