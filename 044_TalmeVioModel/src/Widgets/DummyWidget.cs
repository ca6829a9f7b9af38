/*
 * Stands in for a widget as an IWidget that only carries metadata and input and output parameter
 * lists: GetOutput returns null, and the setters and Changed do nothing. It can copy another
 * widget's description and parameters. It is written as a dummywidget element with inputs and
 * outputs lists of self-closing param elements. ReadXml and WriteXml mirror each other, and the
 * static helpers handle the parameter lists.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Widgets
{
  public class DummyWidget : SerialisableObject, IWidget
  {
    private List<WidgetParameter> _inputs;
    private List<WidgetParameter> _outputs;

    public DummyWidget()
    {
      _inputs = new List<WidgetParameter>();
      _outputs = new List<WidgetParameter>();
    }

    /// <summary>
    /// Copies the other widget's type, name, description and path. The parameter objects go into
    /// this widget's own lists, so later adding or removing parameters on either widget does not
    /// affect the other.
    /// </summary>
    public DummyWidget(IWidget widget)
      : this()
    {
      TypeGuid = widget.TypeGuid;
      Name = widget.Name;
      Description = widget.Description;
      Path = widget.Path;
      _inputs.AddRange(widget.Inputs);
      _outputs.AddRange(widget.Outputs);
    }

    public string Name { get; set; }
    public string Description { get; set; }
    public string Path { get; set; }
    public IEnumerable<WidgetParameter> Inputs { get { return _inputs; } }
    public IEnumerable<WidgetParameter> Outputs { get { return _outputs; } }
    public Guid TypeGuid { get; set; }

    public object GetOutput(string name)
    {
      return null;
    }

    public void Changed(string data)
    {
    }

    public void SetInput(string name, object value)
    {
    }

    public void SetInput(string name, object[] value)
    {
    }

    #region IXmlSerialisable Members

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "dummywidget")
      {
        throw new Exception("Unexpected Node");
      }
      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();
      do
      {
        switch (reader.LocalName)
        {
          case "dummywidget":
            reader.Read();
            return;

          case "typeguid":
            // new Guid throws FormatException if the text is not a valid GUID.
            TypeGuid = new Guid(reader.ReadElementContentAsString());
            break;

          case "name":
            Name = reader.ReadElementContentAsString();
            break;

          case "description":
            Description = reader.ReadElementContentAsString();
            break;

          case "path":
            Path = reader.ReadElementContentAsString();
            break;

          case "inputs":
            ReadParameters(reader, _inputs);
            break;

          case "outputs":
            ReadParameters(reader, _outputs);
            break;

          default:
            // Other elements are handed to ReadUnknownElement, and whatever it returns is
            // discarded.
            ReadUnknownElement(reader);
            break;
        }
      }
      while (true); // eat everything up to the next closing tag.
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("dummywidget");
      writer.WriteElementString("typeguid", TypeGuid.ToString());
      writer.WriteElementString("name", Name);
      writer.WriteElementString("description", Description);
      writer.WriteElementString("path", Path);
      WriteParameters(writer, _inputs, "inputs");
      WriteParameters(writer, _outputs, "outputs");
      writer.WriteEndElement();
    }

    #endregion IXmlSerialisable Members

    private static void ReadParameters(XmlReader reader, List<WidgetParameter> parameters)
    {
      // Parameters already held are dropped first, so reading replaces the list rather than
      // appending to it.
      parameters.Clear();
      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }
      reader.Read();
      // Reads consecutive param elements and stops at the first node with another name; the Read
      // after the loop then steps past that node.
      while (reader.LocalName == "param")
      {
        parameters.Add(ReadParameter(reader));
      }
      reader.Read(); // skip closing element
    }

    private static WidgetParameter ReadParameter(XmlReader reader)
    {
      WidgetParameter p = new WidgetParameter();
      // Only the name, multi and visible attributes are read; any other attribute is ignored.
      while (reader.MoveToNextAttribute())
      {
        switch (reader.LocalName)
        {
          case "name":
            p.Name = reader.Value;
            break;

          case "multi":
            p.MultiValue = IsTrue(reader.Value);
            break;

          case "visible":
            p.Visible = IsTrue(reader.Value);
            break;
        }
      }

      reader.Read(); // skip self-closing element
      return p;
    }

    private static void WriteParameters(XmlWriter writer, List<WidgetParameter> parameters, string name)
    {
      // With no parameters the writer emits an empty element, which ReadParameters takes through
      // its IsEmptyElement branch.
      writer.WriteStartElement(name);
      foreach (WidgetParameter p in parameters)
      {
        WriteParameter(writer, p);
      }
      writer.WriteEndElement();
    }

    private static void WriteParameter(XmlWriter writer, WidgetParameter p)
    {
      writer.WriteStartElement("param");
      writer.WriteAttributeString("name", p.Name);
      // Flags are written with BoolToString, and ReadParameter reads them back with IsTrue.
      writer.WriteAttributeString("multi", BoolToString(p.MultiValue));
      writer.WriteAttributeString("visible", BoolToString(p.Visible));
      writer.WriteEndElement();
    }
  }

  public class DummyWidgetCollection : SerialisableObjectCollection<DummyWidget>
  {
    public DummyWidgetCollection()
      : base("dummywidgets")
    {
    }
  }
}
