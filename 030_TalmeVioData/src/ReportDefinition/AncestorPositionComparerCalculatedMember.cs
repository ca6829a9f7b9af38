/*
 * A calculated member holds a member unique name and a comparison operator. It is serialised as an
 * ancestorpositioncomparercalculatedmember element with comparemember and comparison children, and
 * the operator is kept as its integer value. CopyFrom copies just those two settings from another
 * instance.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
  public class AncestorPositionComparerCalculatedMember : CalculatedMember
  {
    public AncestorPositionComparerCalculatedMember()
    {
    }

    public string CompareMember { get; set; }

    public ComparisonOperators Comparison { get; set; }

    #region ISerialisableObject Members

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "ancestorpositioncomparercalculatedmember")
      {
        throw new Exception("Unexpected Node");
      }

      // An empty element leaves both properties untouched, and the reader is moved past it.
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
        // Each known child is consumed by ReadElementContentAsString or ReadElementContentAsInt,
        // which also advance the reader. Unknown children are skipped, so the loop ends when the
        // closing tag is reached.
        switch (reader.LocalName)
        {
          case "ancestorpositioncomparercalculatedmember":
            reader.Read();
            return;
          case "comparemember":
            CompareMember = reader.ReadElementContentAsString();
            break;
          case "comparison":
            Comparison = (ComparisonOperators)reader.ReadElementContentAsInt();
            break;
          default:
            reader.Skip();
            break;
        }
      }
    }

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("ancestorpositioncomparercalculatedmember");
      writer.WriteElementString("comparemember", CompareMember);
      writer.WriteElementString("comparison", ((int)Comparison).ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteEndElement();
    }

    #endregion

    #region Methods

    public void CopyFrom(AncestorPositionComparerCalculatedMember other)
    {
      CompareMember = other.CompareMember;
      Comparison = other.Comparison;
    }

    #endregion
  }
}
