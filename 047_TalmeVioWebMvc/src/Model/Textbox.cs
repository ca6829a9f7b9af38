/*
 * Models a floating text box on a sheet: its position and size, text or formula, formatting,
 * padding, placement, z-order, and print and visibility flags. ReadXml and WriteXml round-trip it
 * as a textbox element. Scalar settings are attributes, while text, formula, format, padding,
 * associated range and alternative text are child elements. Format and padding are handed to their
 * own ReadXml and WriteXml. Type always reports Shapes.Types.Textbox.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
  using TalmeVio.Model;

  public class Textbox : SerialisableObject, IFloatingWebObject, IFloatingObject, TalmeVio.Model.Shapes.IShape
  {
    public string Name { get; set; }
    public float Left { get; set; }
    public float Top { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public string AssociatedShapeName { get; set; }
    public string Text { get; set; }
    public string Formula { get; set; }
    public CellFormat Format { get; set; }
    public Padding Padding { get; set; }
    public FloatingObjectPlacement Placement { get; set; }
    public bool PrintObject { get; set; }
    public Rectangle AssociatedRectangle { get; set; }
    public int ZIndex { get; set; }
    public bool Hidden { get; set; }
    public RectangleF BoundingRectangle { get; set; }

    public bool Visible { get; set; }

    public string AlternativeText { get; set; }

    /// <summary>
    /// Printing and visibility default to true, so XML without the print or visible attribute
    /// leaves both on.
    /// </summary>
    public Textbox()
    {
      PrintObject = true;
      Visible     = true;
    }

    public TalmeVio.Model.Range TopLeftCell
    {
      get
      {
        throw new NotImplementedException();
      }
    }

    public TalmeVio.Model.Range BottomRightCell
    {
      get
      {
        throw new NotImplementedException();
      }
    }

    public TalmeVio.Model.Range AssociatedRange
    {
      get
      {
        throw new NotImplementedException();
      }
    }

    public TalmeVio.Model.Shapes.Types Type
    {
      get
      {
        return TalmeVio.Model.Shapes.Types.Textbox;
      }
    }

    public void Delete()
    {
      throw new NotImplementedException();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "textbox")
        throw new Exception("Unexpected Node");

      // Captured before moving onto the attributes, because IsEmptyElement reports false once the
      // reader sits on an attribute.
      bool isEmpty = reader.IsEmptyElement;
      // Attributes may come in any order, and unknown ones are ignored. Numbers are parsed by XML
      // rules, so the invariant-culture text that WriteXml writes, such as 12.5, reads back
      // unchanged.
      while (reader.MoveToNextAttribute())
        switch (reader.Name)
        {
          case "name":
            Name = reader.Value;
            break;
          case "left":
            Left = reader.ReadContentAsFloat();
            break;
          case "top":
            Top = reader.ReadContentAsFloat();
            break;
          case "width":
            Width = reader.ReadContentAsFloat();
            break;
          case "height":
            Height = reader.ReadContentAsFloat();
            break;
          case "zindex":
            ZIndex = reader.ReadContentAsInt();
            break;
          case "placement":
            // Placement is stored as its integer value, which matches the Convert.ToInt32 call in
            // WriteXml.
            Placement = (FloatingObjectPlacement)Convert.ToInt32(reader.Value);
            break;
          case "print":
            PrintObject = IsTrue(reader.Value);
            break;
          case "visible":
            Visible = IsTrue(reader.Value);
            break;
        }
      if (isEmpty)
      {
        reader.Read();
        return;
      }

      // From the last attribute, Read moves to the first child node.
      reader.Read();

      // Each case consumes a whole child element, and the textbox end tag ends the method after
      // stepping past it. Anything else is skipped, and the break only leaves the switch.
      while (true)
        switch (reader.LocalName)
        {
          case "textbox":
            reader.Read();
            return;
          case "text":
            Text = reader.ReadElementContentAsString();
            continue;
          case "formula":
            Formula = reader.ReadElementContentAsString();
            continue;
          case "format":
            // A new CellFormat replaces any earlier one and reads its own element. It must leave
            // the reader past that element for this loop to go on.
            Format = new CellFormat();
            Format.ReadXml(reader);
            continue;
          case "padding":
            Padding = new Padding();
            Padding.ReadXml(reader);
            continue;
          case "associatedrange":
            this.ReadAssociatedRectangle(reader);
            continue;
          case "alttext":
            AlternativeText = reader.ReadElementContentAsString();
            continue;
          default:
            reader.Skip();
            break;
        }
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("textbox");

      writer.WriteAttributeString("name", Name);
      writer.WriteAttributeString("left", Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteAttributeString("top", Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteAttributeString("width", Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteAttributeString("height", Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteAttributeString("zindex", ZIndex.ToString());
      writer.WriteAttributeString("placement", Convert.ToInt32(Placement).ToString());
      writer.WriteAttributeString("print", BoolToString(PrintObject));
      writer.WriteAttributeString("visible", BoolToString(Visible));
      // Sits between the attributes and the first child element, because attributes can only be
      // added while the start tag is still open.
      this.WriteAssociatedRectangle(writer);

      // Text and formula are always written. A null value gives an empty element, which reads back
      // as an empty string rather than null.
      writer.WriteElementString("text", Text);
      writer.WriteElementString("formula", Formula);
      if (Format != null)
        Format.WriteXml(writer);

      if (Padding != null)
        Padding.WriteXml(writer);

      // Left out when null or empty, so reading such XML leaves AlternativeText as it was.
      if (!AlternativeText.IsNullOrEmpty())
        writer.WriteElementString("alttext", AlternativeText);

      writer.WriteEndElement();
    }
  }
}
