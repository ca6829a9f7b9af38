/*
 * Holds the font settings of a button face and serialises them as attributes of a single
 * ActionFont element, so reading needs only the attribute pass and any child content is skipped.
 * Numbers are written and parsed with the invariant culture, so a size such as 10.5 keeps its dot
 * on every machine.
 */
namespace TalmeVio.Model.TM1
{
  using TalmeVio.Xml.Serialization;

  using System;
  using System.Globalization;

  public class ActionFont : SerialisableObject
  {
    public Boolean Bold
    { get; set; }

    public Int32 Charset
    { get; set; }

    public Boolean Italic
    { get; set; }

    public String Name
    { get; set; }

    public Double Size
    { get; set; }

    public Boolean Strikethrough
    { get; set; }

    public Boolean Underline
    { get; set; }

    public int Weight
    { get; set; }

    #region XML Serlialisation
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("ActionFont");

      writer.WriteAttributeString("Bold", BoolToString(this.Bold));
      writer.WriteAttributeString("Charset", this.Charset.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("Italic", BoolToString(this.Italic));
      writer.WriteAttributeString("Name", this.Name);
      writer.WriteAttributeString("Size", this.Size.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("Strikethrough", BoolToString(this.Strikethrough));
      writer.WriteAttributeString("Underline", BoolToString(this.Underline));
      writer.WriteAttributeString("Weight", this.Weight.ToString(CultureInfo.InvariantCulture));

      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "ActionFont")
      {
        throw new System.Exception("Unexpected Node");
      }

      // Must be read before MoveToNextAttribute, because IsEmptyElement is false once the reader
      // sits on an attribute.
      bool isEmpty = reader.IsEmptyElement;

      // Read the attributes
      while (reader.MoveToNextAttribute())
      {
        // Unknown attributes are ignored. A malformed Charset, Size or Weight makes Parse throw.
        switch (reader.Name)
        {
          case "Bold":
            this.Bold = IsTrue(reader.Value);
            break;
          case "Charset":
            this.Charset = Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;
          case "Italic":
            this.Italic = IsTrue(reader.Value);
            break;
          case "Name":
            this.Name = reader.Value;
            break;
          case "Size":
            this.Size = Double.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;
          case "Strikethrough":
            this.Strikethrough = IsTrue(reader.Value);
            break;
          case "Underline":
            this.Underline = IsTrue(reader.Value);
            break;
          case "Weight":
            this.Weight = Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;
        }
      }

      if (isEmpty)
      {
        // With no content there is no end tag to look for, so a single Read finishes the element.
        reader.Read();
        // ...and we are done
        return;
      }
      else
      {
        reader.Read(); //start of some node
      }

      //finish reading
      while (reader.LocalName != "ActionFont")
      {
        // Skips whitespace and whole child elements until the reader reaches the ActionFont end
        // tag.
        reader.Skip();
      }
      reader.Read(); // Advance to _after_ the end element.
    }
    #endregion
  }
}
