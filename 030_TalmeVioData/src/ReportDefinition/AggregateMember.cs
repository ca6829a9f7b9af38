/*
 * A calculated member that aggregates over a dimension, with a flag for reducing sets to members,
 * is written to and read back from an aggregatemember XML element. WriteXml and ReadXml use the
 * same child element names, so a written member comes back with its unique name, caption, flag,
 * solve order and nested dimension.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
  public class AggregateMember : CalculatedMember
  {
    public bool ReduceSetsToMembers
    {
      get;
      set;
    }

    public Dimension Dimension
    {
      get;
      set;
    }

    public AggregateMember()
    {
      // New members start with the flag set, and a file without a reducesets element leaves it
      // true.
      ReduceSetsToMembers = true;
    }

    internal void CopyFrom(AggregateMember agg)
    {
      Dimension = agg.Dimension;
      // Only the dimension and the solve order are taken over. The Dimension object is shared with
      // the source, not cloned.
      SolveOrder = agg.SolveOrder;
    }

    #region ISerialisableObject Members

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("aggregatemember");
      writer.WriteElementString("un", UniqueName);
      writer.WriteElementString("caption", Caption);
      writer.WriteElementString("reducesets", BoolToString(ReduceSetsToMembers));
      // The invariant culture keeps the digits parseable by ReadElementContentAsInt whatever the
      // current locale is.
      writer.WriteElementString("solveorder", SolveOrder.ToString(System.Globalization.CultureInfo.InvariantCulture));
      Dimension.WriteXml(writer);
      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "aggregatemember")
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
          case "aggregatemember":
            reader.Read();
            return;
          case "un":
            UniqueName = reader.ReadElementContentAsString();
            break;
          case "caption":
            Caption = reader.ReadElementContentAsString();
            break;
          case "reducesets":
            ReduceSetsToMembers = IsTrue(reader.ReadElementContentAsString());
            break;
          case "dimension":
            Dimension = new Dimension();
            Dimension.ReadXml(reader);
            break;
          case "solveorder":
            SolveOrder = reader.ReadElementContentAsInt();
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
