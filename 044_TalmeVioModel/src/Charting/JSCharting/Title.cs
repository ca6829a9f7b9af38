/*
 * Holds a chart's main title and subtitle and writes them to a "charttitle" XML element with
 * optional "maintitle" and "subtitle" children, which it also reads back.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting.JSCharting
{
  public class Title:SerialisableObject
  {
    public ChartLabel MainTitle { get; set; }
    public ChartLabel SubTitle { get; set; }

    /// <summary>
    /// A null label counts as empty: the ?. chain turns the negated check into null, which is not
    /// equal to true. E.g. a null MainTitle with SubTitle.Html "x" gives true.
    /// </summary>
    public bool Visible => !MainTitle?.Html.IsNullOrEmpty() == true || !SubTitle?.Html.IsNullOrEmpty() == true;

    public override void ReadXml(XmlReader reader)
    {
      if(reader.LocalName != "charttitle")
      {
        throw new Exception("Unexpected Node");
      }

      // An empty element leaves both labels as they were, while a non-empty one first clears them,
      // so a missing child reads back as null.
      if(reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      MainTitle = null;
      SubTitle = null;
      reader.Read(); //read start element
      // Loops until the closing charttitle tag, passing unknown children to ReadUnknownElement.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "charttitle":
            reader.Read(); //read end element
            return;
          case "maintitle":
            reader.Read(); //move to  start element
            MainTitle = new ChartLabel();
            MainTitle.ReadXml(reader); //move to  end element
            reader.Read(); //move past end element
            break;
          case "subtitle":
            reader.Read(); //move to  start element
            SubTitle = new ChartLabel();
            SubTitle.ReadXml(reader); //move to  end element
            reader.Read(); //move past end element
            break;
          default:
            ReadUnknownElement(reader);
            break;
        }
      }
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("charttitle");
      // Null labels are left out of the output, and reading maps their absence back to null.
      if( MainTitle != null)
      {
        writer.WriteStartElement("maintitle");
        MainTitle.WriteXml(writer);
        writer.WriteEndElement();
      }
      if (SubTitle != null)
      {
        writer.WriteStartElement("subtitle");
        SubTitle.WriteXml(writer);
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

  }
}
