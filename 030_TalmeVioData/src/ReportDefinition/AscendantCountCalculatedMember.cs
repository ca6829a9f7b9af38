/*
 * A calculated member names a hierarchy and keeps a list of ascendant member unique names. It is
 * serialised as an ascendantcountcalculatedmember element, with the list under an ascendants
 * element that uses un as its item name.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public class AscendantCountCalculatedMember : CalculatedMember
  {
    public AscendantCountCalculatedMember()
    {
      // The list is built once here and its setter is private, so Ascendants is never null, and
      // reading or copying fills this same instance.
      Ascendants = new System.Collections.Generic.List<string>();
    }

    public string Hierarchy { get; set; }

    public System.Collections.Generic.List<string> Ascendants { get; private set; }

    #region ISerialisableObject Members

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "ascendantcountcalculatedmember")
      {
        throw new Exception("Unexpected Node");
      }

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }
      else
      {
        reader.Read();
      }

      while (true)
      {
        switch (reader.LocalName)
        {
          case "ascendantcountcalculatedmember":
            reader.Read();
            return;
          case "hierarchy":
            Hierarchy = reader.ReadElementContentAsString();
            break;
          case "ascendants":
            Ascendants.ReadXml(reader, "ascendants", "un");
            break;
          default:
            reader.Skip();
            break;
        }
      }
    }

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("ascendantcountcalculatedmember");
      writer.WriteElementString("hierarchy", Hierarchy);
      Ascendants.WriteXml(writer, "ascendants", "un", false);
      writer.WriteEndElement();
    }

    #endregion

    #region Methods

    public void CopyFrom(AscendantCountCalculatedMember other)
    {
      Hierarchy = other.Hierarchy;
      // Clearing before AddRange replaces the contents instead of appending, and this list stays
      // separate from the source's list.
      Ascendants.Clear();
      Ascendants.AddRange(other.Ascendants);
    }

    #endregion
  }
}
