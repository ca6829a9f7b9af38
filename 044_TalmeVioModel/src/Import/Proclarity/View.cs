/*
 * Reads one view entry from an imported ProClarity document, keeping only its Caption, ProgID and
 * CommandIndex attributes, and maps the caption to a default display type.
 */
using TalmeVio.Xml.Serialization;
using System.Xml;
using System;
namespace TalmeVio.Model.Import.Proclarity
{
  public class View : SerialisableObject
  {
    #region Public Constructors

    public View()
    {
      // Stays -1 when the XML has no CommandIndex, or one that does not parse as an integer.
      ReportIndex = -1;
    }

    #endregion Public Constructors

    #region Public Properties

    public bool DefaultAsGrid
    {
      get
      {
        return Caption == "Grid";
      }
    }

    public string DefaultType
    {
      get
      {
        // Only three captions map to a type; any other caption, null included, yields (Ignore).
        switch (Caption)
        {
          case "Grid":
            return "Grid";

          case "Performance Map":
            return "TreeMap";

          case "Horizontal Bar Chart":
            return "SmallMultiple";

          default:
            return "(Ignore)";
        }
      }
    }

    public string Caption { get; private set; }

    public string ProgID { get; private set; }

    public int ReportIndex { get; private set; }

    #endregion Public Properties

    #region Public Methods

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "View")
      {
        throw new System.Exception("Unexpected Node");
      }
      // Captured before attribute navigation, because IsEmptyElement is false while the reader is
      // on an attribute.
      bool isEmptyElement = reader.IsEmptyElement;
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "Caption":
            {
              Caption = reader.Value;
              continue;
            }
          case "CommandIndex":
            {
              int reportIndex = 0;
              if (!int.TryParse(reader.Value, out reportIndex))
              {
                continue;
              }
              ReportIndex = reportIndex;
              continue;
            }
          case "ProgID":
            {
              ProgID = reader.Value;
              continue;
            }
        }
      }
      // Moves off the attributes to the next node. For an empty element this is already past the
      // view, so the method returns.
      reader.Read();
      if (isEmptyElement)
      {
        return;
      }
      // Discards child nodes one by one until the next node named View, then moves past it.
      do
      {
        if (reader.LocalName != "View")
        {
          reader.Read();
        }
        else
        {
          reader.Read();
          return;
        }
      }
      while (true);
    }

    #endregion Public Methods

    /// <summary>
    /// ProClarity documents are only imported; they are never written back.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
      throw new NotSupportedException();
    }
  }
}
