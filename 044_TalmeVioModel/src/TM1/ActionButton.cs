/*
 * Models a button that can navigate, recalculate or run a TI process, and round-trips it through
 * XML as a TM1ActionButton element. ID and Name are stored as attributes, while the flags and the
 * nested Appearance, Navigation and TI settings are child elements. UpdateFromCells lets the
 * nested actions resolve sheet references. GetConnection matches the TI server name against the
 * workbook's connections, so UpdateFromCells should run first when that name is a formula. The two
 * static helpers store the jagged string tables that Navigation and TI keep, as nested items and
 * item elements.
 */
namespace TalmeVio.Model.TM1
{
  using TalmeVio.Xml.Serialization;

  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Xml;

  public class ActionButton : SerialisableObject
  {
    /// <summary>
    /// Stored Int16 recalc settings are cast onto this enum: 0 is None, 1 Recalculate, 2 Rebuild.
    /// </summary>
    public enum RecalcModes
    {
      None,
      Recalculate,
      Rebuild
    }

    /// <summary>
    /// The nested actions start non-null so UpdateFromCells and WriteXml can call into them without
    /// checks; ReadXml replaces each one it finds in the XML.
    /// </summary>
    public ActionButton()
    {
      Appearance = new Appearance();
      NavigationAction = new Navigation();
      TiAction = new TI();
    }

    public String ID
    { get; set; }

    public String Name
    { get; set; }

    public Appearance Appearance
    { get; set; }

    public Navigation NavigationAction
    { get; set; }

    public TI TiAction
    { get; set; }

    public Boolean AutoRecalc
    { get; set; }

    public Boolean DoNavigate
    { get; set; }

    public Boolean DoReCalcOnly
    { get; set; }

    public Boolean DoRunTI
    { get; set; }

    public Int16 PreRecalc { get; set; }
    /// <summary>
    /// The cast has no range check, so a stored value outside 0 to 2 yields an unnamed enum value
    /// rather than an error.
    /// </summary>
    public RecalcModes PreRecalcMode { get { return (RecalcModes)PreRecalc; } }

    public String Version
    { get; set; }

    public void UpdateFromCells(Worksheet sheet)
    {
      NavigationAction.UpdateFromCells(sheet);
      TiAction.UpdateFromCells(sheet);
    }

    public TalmeVio.Data.Connection GetConnection(Workbook book)
    {
      // FirstOrDefault returns null when no TM1 connection's Database value equals ServerName.
      return book.Connections.FirstOrDefault(c => c.Type == TalmeVio.Data.ConnectionType.TM1 && c.Database.Value == TiAction.ServerName);
    }

    #region XML Serlialisation
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("TM1ActionButton");
      writer.WriteAttributeString("ID", ID);
      writer.WriteAttributeString("Name", this.Name);
      writer.WriteElementString("AutoRecalc", SerialisableObject.BoolToString(this.AutoRecalc));
      writer.WriteElementString("DoNavigate", SerialisableObject.BoolToString(this.DoNavigate));
      writer.WriteElementString("DoReCalcOnly", SerialisableObject.BoolToString(this.DoReCalcOnly));
      writer.WriteElementString("DoRunTI", SerialisableObject.BoolToString(this.DoRunTI));
      // The invariant culture keeps the digits stable for the Int16.Parse in ReadXml.
      writer.WriteElementString("PreRecalc", this.PreRecalc.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("Version", this.Version);

      this.Appearance.WriteXml(writer);
      this.NavigationAction.WriteXml(writer);
      this.TiAction.WriteXml(writer);

      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "TM1ActionButton")
      {
        throw new System.Exception("Unexpected Node");
      }

      // Captured before moving onto the attributes, because IsEmptyElement is false once the
      // reader sits on an attribute.
      bool isEmpty = reader.IsEmptyElement;

      // Read the attributes
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "ID":
            this.ID = reader.Value;
            break;
          case "Name":
            this.Name = reader.Value;
            break;
        }
      }

      if (isEmpty)
      {
        // A self-closing element has no end tag, so one Read moves past it and every property but
        // ID and Name keeps its current value.
        reader.Read();
        // ...and we are done
        return;
      }
      else
      {
        reader.Read(); //start of some node
      }

      //finish reading
      while (true)
      {
        // Each child case consumes its whole element and leaves the reader on the next node.
        // Whitespace and unknown elements fall to default and are skipped, and the loop ends only
        // on the TM1ActionButton end tag.
        switch (reader.LocalName)
        {
          case "AutoRecalc":
            this.AutoRecalc = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;
          case "DoNavigate":
            this.DoNavigate = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;
          case "DoReCalcOnly":
            this.DoReCalcOnly = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;
          case "DoRunTI":
            this.DoRunTI = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;
          case "PreRecalc":
            PreRecalc = Int16.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
            break;
          case "Version":
            Version = reader.ReadElementContentAsString();
            break;
          case "Appearance":
            this.Appearance = new Appearance();
            this.Appearance.ReadXml(reader);
            break;
          case "Navigation":
            this.NavigationAction = new Navigation();
            this.NavigationAction.ReadXml(reader);
            break;
          case "TI":
            this.TiAction = new TI();
            this.TiAction.ReadXml(reader);
            break;
          // Only the end tag can reach here, since the start tag was consumed before the loop.
          case "TM1ActionButton":
            // we are done!
            reader.Read(); // Advance to _after_ the end element.
            return;
          default:
            reader.Skip();
            break;
        }
      }
    }
    /// <summary>
    /// Writes one items element per row with one item element per entry; for example {{"a","b"},{}}
    /// gives two items, the second empty. A null table writes nothing.
    /// </summary>
    internal static void WriteXml(XmlWriter writer, string elementName, string[][] values)
    {
      if (values == null) return;

      writer.WriteStartElement(elementName);

      for (int i = 0; i < values.Length; i++)
      {
        string[] arr = values[i];
        writer.WriteStartElement("items");
        for (int c = 0; c < arr.Length; c++)
        {
          writer.WriteElementString("item", arr[c]);
        }
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Expects the reader on the elementName start tag and leaves it just after the matching end
    /// tag. A self-closing element returns null, and that is also what the writer emits for an
    /// empty outer array.
    /// </summary>
    internal static string[][] ReadXml(XmlReader reader, string elementName)
    {
      if (reader.LocalName != elementName) { throw new System.Exception("Unexpected Node"); }

      if (reader.IsEmptyElement) { reader.Read(); return null; }

      reader.Read();//start of some node

      List<string[]> arrs = new List<string[]>();
      List<string> items = null;
      while (true)
      {
        switch (reader.LocalName)
        {
          // An items start tag opens a new row. The row is stored when its end tag arrives, or at
          // once if the tag is self-closing, because then no end tag follows.
          case "items":
            if (reader.NodeType == XmlNodeType.Element)
            {
              items = new List<string>();
              if (reader.IsEmptyElement)
              {
                arrs.Add(items.ToArray());
              }
            }
            else
            {
              arrs.Add(items.ToArray());
            }
            break;
          case "item":
            if (items != null)
              items.Add(reader.ReadElementContentAsString());
            // ReadElementContentAsString has already advanced past the item, so continue skips the
            // shared Read below.
            continue;
          default:
            if (reader.LocalName == elementName)
            {
              reader.Read();
              return arrs.ToArray();
            }
            reader.Skip();
            continue;
        }
        // Moves off the items start and end tags, which the switch did not consume.
        reader.Read();
      }
    }
    #endregion
  }
}
