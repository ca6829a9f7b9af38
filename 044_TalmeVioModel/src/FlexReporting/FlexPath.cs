/*
 * Models a flex report path and its flex sets, and reads and writes them as a flexpath XML
 * element. WriteXml and ReadXml mirror each other: the name, the drill-to flag, three optional
 * ranges each in its own wrapper element, then the sets. FlexPathCollection drops paths whose
 * formula cell no longer holds a path formula and finds paths by name or by formula cell. Its
 * CheckEditedCell method adds to RerunFlexPaths each path whose filter area contains an edited
 * cell, and this list only grows here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.FlexReporting
{
  public class FlexPath : SerialisableObject
  {
    #region Public Constructors

    public FlexPath ()
    {
      // FlexSets has a private setter and is assigned only here, so it is never null and ReadXml
      // fills it in place.
      FlexSets = new FlexSetCollection();
    }

    #endregion Public Constructors

    #region Public Properties

    public bool DisableDrillTo { get; set; }

    public FlexSetCollection FlexSets { get; private set; }

    public string Name { get; set; }

    public Range Target { get; set; }

    public Range FormulaSource { get; set; }

    public Range FilterArea { get; set; }

    #endregion Public Properties

    #region Public Methods

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("flexpath");
      writer.WriteElementString("name", Name);
      writer.WriteElementString("disabledrillto", DisableDrillTo.ToString());
      // Each range is optional: a null range writes no wrapper element, and ReadXml then leaves
      // that property untouched.
      if (Target != null)
      {
        writer.WriteStartElement("target");
        Workbook.WriteRangeElement(writer, Target, false);
        writer.WriteEndElement();
      }

      if (FormulaSource != null)
      {
        writer.WriteStartElement("formulasource");
        Workbook.WriteRangeElement(writer, FormulaSource, false);
        writer.WriteEndElement();
      }

      if (FilterArea != null)
      {
        writer.WriteStartElement("filterarea");
        Workbook.WriteRangeElement(writer, FilterArea, false);
        writer.WriteEndElement();
      }

      FlexSets.WriteXml(writer);

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "flexpath")
      {
        throw new System.Exception("Unexpected Node");
      }
      // Captured before walking the attributes, because IsEmptyElement is false while the reader
      // sits on an attribute node.
      var isEmptyElement = reader.IsEmptyElement;

      // Attributes are passed over without being read.
      while (reader.MoveToNextAttribute())
      {
      }

      if (isEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();
      do
      {
        // Each branch consumes its own element, and the loop ends only on the closing flexpath
        // tag, so Skip passes over unknown children along with their subtrees.
        switch (reader.LocalName)
        {
          case "flexpath":
            reader.Read();
            return;

          case "name":
            Name = reader.ReadElementContentAsString();
            break;

          case "disabledrillto":
            DisableDrillTo = IsTrue(reader.ReadElementContentAsString());
            break;

          case "flexsets":
            FlexSets.ReadXml(reader);
            break;

          case "target":
            reader.Read(); // step past the element name.
            Target = ReadUnknownElement(reader) as Range;
            // Steps out of the target wrapper element that WriteXml puts around the range.
            reader.Read();
            break;

          case "formulasource":
            reader.Read(); // step past the element name.
            FormulaSource = ReadUnknownElement(reader) as Range;
            reader.Read();
            break;

          case "filterarea":
            reader.Read(); // step past the element name.
            FilterArea = ReadUnknownElement(reader) as Range;
            reader.Read();
            break;

          default:
            reader.Skip();
            break;
        }
      }
      while (true); // eat everything up to the next closing tag.
    }

    public override string ToString()
    {
      return Name;
    }

    #endregion Public Methods
  }

  public class FlexPathCollection : SerialisableObjectCollection<FlexPath>
  {
    #region Public Constructors

    public FlexPathCollection() : base("flexpaths")
    {
      RerunFlexPaths = new List<FlexPath>();
    }

    #endregion Public Constructors


    #region Flex Path

    public void RemoveInvalidPaths()
    {
      // Keeps paths with no formula source and drops those whose source is invalid or whose
      // upper-cased formula lacks XL3FLEXREPORTPATH, so a formula in any letter case still counts.
      RemoveAll(path => (path.FormulaSource != null && (!path.FormulaSource.IsValid || !path.FormulaSource.Formula.ToUpper().Contains("XL3FLEXREPORTPATH"))));
    }

    public FlexPath this[string Name]
    {
      get
      {
        // Returns the first path with exactly this name, compared case-sensitively, and ignores
        // paths whose formula source exists but is invalid; returns null when none matches.
        return this.FirstOrDefault(fp => ( fp.FormulaSource == null || (fp.FormulaSource != null && fp.FormulaSource.IsValid) ) && fp.Name == Name);
      }
    }

    public bool Contains(string Name)
    {
      return this[Name] != null;
    }

    public FlexPath this[Range FormulaSource]
    {
      get
      {
        // Compares Locations, and only paths with a valid formula source are candidates; the
        // argument's Location is read for each of them.
        return this.FirstOrDefault(fp => fp.FormulaSource != null && fp.FormulaSource.IsValid && fp.FormulaSource.Location == FormulaSource.Location);
      }
    }

    public bool Contains(Range FormulaSource)
    {
      return this[FormulaSource] != null;
    }

    #endregion Flex Path

    #region Public Properties

    public List<FlexPath> RerunFlexPaths { get; private set; }

    #endregion Public Properties

    #region Public Methods

    public void CheckEditedCell(Range range)
    {
      foreach (FlexPath value in this)
      {
        if (value.FilterArea != null && value.FilterArea.IsValid)
        {
          // A path is queued at most once, and only when the edited range's Location lies inside a
          // valid filter area on the same worksheet.
          if (value.FilterArea.Worksheet == range.Worksheet && value.FilterArea.ContainsPoint(range.Location) && !RerunFlexPaths.Contains(value))
          {
            RerunFlexPaths.Add(value);
          }
        }
      }
    }

    #endregion Public Methods
  }
}
