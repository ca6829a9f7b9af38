/*
 * A set function with an aggregate type and a caption is saved as an aggregatesetmember element
 * that wraps the base set function's own XML. Reading sends the type, the caption and a nested
 * setfunc element back to the matching parts.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
  public class AggregateSetMember : SetFunction
  {
    public AggregateTypes Type
    {
      get;
      set;
    }

    public string Caption
    {
      get;
      set;
    }

    public AggregateSetMember()
    {
      // Sum is the default, so a file without a type element yields a sum.
      Type = AggregateTypes.Sum;
    }

    public override string ToString()
    {
      return Caption;
    }

    #region ISerialisableObject Members

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("aggregatesetmember");
      // The enum is stored as its integer value, which ReadXml casts straight back.
      writer.WriteElementString("type", ((int)Type).ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteElementString("caption", Caption);
      base.WriteXml(writer);
      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "aggregatesetmember")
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
          case "aggregatesetmember":
            reader.Read();
            return;
          case "type":
            Type = (AggregateTypes)reader.ReadElementContentAsInt();
            break;
          case "caption":
            Caption = reader.ReadElementContentAsString();
            break;
          case "setfunc":
            // The base reader is handed the reader while it is positioned on the setfunc start
            // tag.
            base.ReadXml(reader);
            break;
          default:
            reader.Skip();
            break;
        }
      }
    }

    #endregion
  }
}
