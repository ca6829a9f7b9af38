/*
 * Places a widget on a sheet as a floating object, holding its position, size, placement,
 * visibility, print flag, named input variables and named output ranges. ReadXml and WriteXml
 * mirror each other: layout values are attributes, and the guid, widget type, inputs and output
 * ranges are child elements. The widget type is kept even when no IWidget is attached.
 * GetDrivingRanges exposes the ranges behind range-type inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Widgets
{
  public class WidgetContainer : SerialisableObject, IGuidObject, IFloatingObject, IRangeDrivenObject
  {
    private Guid _widgetTypeGuid;
    public WidgetContainer()
    {
      // Each new container gets a fresh Guid, which ReadXml overwrites when the XML holds a guid
      // element.
      Guid = Guid.NewGuid();
      Placement = FloatingObjectPlacement.FreeFloating;
      Visible = true;

      RefreshOnDrivingCellChange = true; // old behaviour, but new files wont set this.
      Inputs = new Dictionary<string, IVariable>();
      OutputRanges = new Dictionary<string, Range>();
    }

    public Guid Guid
    {
      get;
      set;
    }

    public IWidget Widget
    {
      get;
      set;
    }

    public Guid WidgetTypeGuid
    {
      // An attached widget's own TypeGuid takes priority. Otherwise the value read from the
      // widgettype element is returned, so a loaded container writes its type back unchanged
      // before any widget is attached.
      get
      {
        if (Widget != null)
        {
          return Widget.TypeGuid;
        }
        return _widgetTypeGuid;
      }
    }

    public float Left
    {
      get;
      set;
    }

    public float Top
    {
      get;
      set;
    }

    public float Width
    {
      get;
      set;
    }

    public float Height
    {
      get;
      set;
    }

    public bool Visible
    {
      get;
      set;
    }

    /// <summary>
    /// The inverse of Visible; both share one stored flag.
    /// </summary>
    public bool Hidden
    {
      get
      {
        return !Visible;
      }
      set
      {
        Visible = !value;
      }
    }
    /// <summary>
    /// Neither this nor AssociatedRectangle is read or written by the XML methods below.
    /// </summary>
    public string AssociatedShapeName
    {
      get;
      set;
    }

    public FloatingObjectPlacement Placement
    {
      get;
      set;
    }

    public bool PrintObject
    {
      get;
      set;
    }

    public Rectangle AssociatedRectangle
    {
      get;
      set;
    }

    public Dictionary<string, IVariable> Inputs
    {
      get;
      private set;
    }

    public Dictionary<string, Range> OutputRanges
    {
      get;
      private set;
    }

    public bool RefreshOnDrivingCellChange
    {
      get; 
      set;
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "widgetcontainer")
      {
        throw new Exception("Unexpected Node");
      }

      // Captured before the attribute loop, because IsEmptyElement is false on an attribute node.
      bool isEmpty = reader.IsEmptyElement;

      while (reader.MoveToNextAttribute())
      {
        switch(reader.Name)
        {
          case "left":
            // Layout values use the invariant culture in both directions, so 12.5 is written and
            // read with a dot whatever the machine's locale; float.Parse throws on malformed text.
            Left = float.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;

          case "top":
            Top = float.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;

          case "height":
            Height = float.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;

          case "width":
            Width = float.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;

          case "placement":
            {
              Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
              break;
            }

          case "visible":
            Visible = IsTrue(reader.Value);
            break;

          case "print":
            PrintObject = IsTrue(reader.Value);
            break;
        }
      }

      if (isEmpty)
      {
        reader.Read();
        return;
      }

      reader.Read();
      do
      {
        switch (reader.LocalName)
        {
          case "widgetcontainer":
            reader.Read();
            return;

          case "guid":
            Guid = new Guid(reader.ReadElementContentAsString());
            break;

          case "widgettype":
            // Stored in the backing field only; it does not change an attached Widget.
            _widgetTypeGuid = new Guid(reader.ReadElementContentAsString());
            break;

          case "inputs":
            this.ReadVariableDictionary(reader, Inputs, "inputs");
            break;

          case "outputranges":
            ReadOutputRanges(reader, OutputRanges, "outputranges", "outputrange");
            break;

          default:
            reader.Skip();
            break;
        }
      }
      while (true); // eat everything up to the next closing tag.
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("widgetcontainer");

      // attributes
      writer.WriteAttributeString("left", Left.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("top", Top.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("width", Width.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("height", Height.ToString(CultureInfo.InvariantCulture));
      // Placement is written as its numeric enum value.
      writer.WriteAttributeString("placement", ((int)Placement).ToString());
      writer.WriteAttributeString("visible", BoolToString(Visible));
      writer.WriteAttributeString("print", BoolToString(PrintObject));

      // elements
      writer.WriteElementString("guid", Guid.ToString());
      writer.WriteElementString("widgettype", WidgetTypeGuid.ToString());
      writer.WriteVariableDictionary(Inputs, "inputs");
      WriteOutputsRanges(writer, OutputRanges, "outputranges", "outputrange");
      
      writer.WriteEndElement();
    }

    private static void WriteOutputsRanges(XmlWriter writer, Dictionary<string, Range> inouts, string names, string name)
    {
      writer.WriteStartElement(names);
      foreach (KeyValuePair<string, Range> kvp in inouts)
      {
        writer.WriteStartElement(name);
        writer.WriteAttributeString("name", kvp.Key);
        Workbook.WriteRangeElement(writer, kvp.Value, false);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    private void ReadOutputRanges(XmlReader reader, Dictionary<string, Range> inouts, string names, string name)
    {
      // Existing entries are cleared first, so the XML fully replaces the output ranges.
      inouts.Clear();

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      do
      {
        if (reader.LocalName == names)
        {
          reader.Read();
          return;
        }
        // prepare the attributes.
        string attrname = reader.GetAttribute("name");

        // The name attribute is taken while the reader is still on the entry element. This Read
        // steps inside to the range, and the Read after it leaves the entry.
        reader.Read();
        Range attrrange = ReadUnknownElement(this, reader) as Range;
        reader.Read();

        // An entry is stored only if its name passes the IsNullOrEmpty check and a Range was read.
        // A repeated name overwrites the earlier entry: two entries named Total leave the second
        // range.
        if (!attrname.IsNullOrEmpty())
        {
          if (attrrange != null)
          {
            inouts[attrname] = attrrange;
          }
        }
      }
      while (true);
    }

    public List<Range> GetDrivingRanges()
    {
      List<Range> ranges = new List<Range>();

      // Only inputs that are IRangeVariable contribute, in the dictionary's enumeration order. The
      // list is new on each call, so changing it leaves Inputs untouched.
      ranges.AddRange(Inputs.Values.OfType<IRangeVariable>().Select(v => v.Range));

      return ranges;
    }
  }

  public class WidgetContainerCollection : SerialisableObjectCollection<WidgetContainer>
  {
    public WidgetContainerCollection()
      : base("widgetcontainers")
    {
    }
  }
}
