/*
 * Holds the navigation settings of an action button: most targets are kept both as a literal
 * string and as a matching formula string, plus a table of mapping literals and a worksheet recalc
 * mode. WriteXml emits a Navigation element with one child per property in a fixed order, while
 * ReadXml accepts the children in any order and skips unknown ones. A null string property is
 * written as an empty element and reads back as an empty string, not null. UpdateFromCells is
 * called by ActionButton alongside TI but resolves nothing.
 */
namespace TalmeVio.Model.TM1
{
  using TalmeVio.Xml.Serialization;

  using System;
  using System.Linq;

  public class Navigation : SerialisableObject
  {
    public Boolean AutoTitles
    { get; set; }

    public Boolean IsMappingFormula
    { get; set; }

    /// <summary>
    /// This jagged table is stored through ActionButton's static helpers; when it is null, no
    /// MappingLiterals element is written.
    /// </summary>
    public string[][] MappingLiterals
    { get; set; }

    public Boolean ReplaceWindow
    { get; set; }

    public String SourceObjects
    { get; set; }

    public String SourceObjectsFormula
    { get; set; }

    public String SourceTypes
    { get; set; }

    public String SourceTypesFormula
    { get; set; }

    public String TargetAliases
    { get; set; }

    public String TargetAliasesFormula
    { get; set; }

    public String TargetObjects
    { get; set; }

    public String TargetObjectsFormula
    { get; set; }

    public String TargetSubsets
    { get; set; }

    public String TargetSubsetsFormula
    { get; set; }

    public String TargetTypes
    { get; set; }

    public String TargetTypesFormula
    { get; set; }

    public String TargetValues
    { get; set; }

    public String TargetValuesFormula
    { get; set; }

    public String TargetWorkbookName
    { get; set; }

    public String TargetWorksheetName
    { get; set; }

    public Boolean UseApporg
    { get; set; }

    public Int16 WorkSheetRecalc
    { get; set; }
    /// <summary>
    /// Shares ActionButton's enum: 0 is None, 1 Recalculate, 2 Rebuild, and other numbers pass
    /// through as unnamed values.
    /// </summary>
    public ActionButton.RecalcModes WorkSheetRecalcMode { get { return (ActionButton.RecalcModes)WorkSheetRecalc; } }

    /// <summary>
    /// The body is empty, so the formula properties here stay as stored strings after
    /// ActionButton.UpdateFromCells.
    /// </summary>
    internal void UpdateFromCells(Worksheet sheet)
    {
      /// There are no navigation formula that update from the cells
    }

    #region XML Serlialisation
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("Navigation");

      writer.WriteElementString("AutoTitles", BoolToString(this.AutoTitles));
      writer.WriteElementString("IsMappingFormula", BoolToString(this.IsMappingFormula));

      // Its position between the boolean elements does not matter to ReadXml, which dispatches on
      // element names.
      ActionButton.WriteXml(writer, "MappingLiterals", MappingLiterals);

      writer.WriteElementString("ReplaceWindow", BoolToString(this.ReplaceWindow));

      writer.WriteElementString("SourceObjects", this.SourceObjects);
      writer.WriteElementString("SourceObjectsFormula", this.SourceObjectsFormula);

      writer.WriteElementString("SourceTypes", this.SourceTypes);
      writer.WriteElementString("SourceTypesFormula", this.SourceTypesFormula);

      writer.WriteElementString("TargetAliases", this.TargetAliases);
      writer.WriteElementString("TargetAliasesFormula", this.TargetAliasesFormula);

      writer.WriteElementString("TargetObjects", this.TargetObjects);
      writer.WriteElementString("TargetObjectsFormula", this.TargetObjectsFormula);

      writer.WriteElementString("TargetSubsets", this.TargetSubsets);
      writer.WriteElementString("TargetSubsetsFormula", this.TargetSubsetsFormula);

      writer.WriteElementString("TargetTypes", this.TargetTypes);
      writer.WriteElementString("TargetTypesFormula", this.TargetTypesFormula);

      writer.WriteElementString("TargetValues", this.TargetValues);
      writer.WriteElementString("TargetValuesFormula", this.TargetValuesFormula);

      writer.WriteElementString("TargetWorkbookName", this.TargetWorkbookName);
      writer.WriteElementString("TargetWorksheetName", this.TargetWorksheetName);

      writer.WriteElementString("UseApporg", BoolToString(this.UseApporg));

      // The invariant culture keeps the digits stable for the Int16.Parse in ReadXml.
      writer.WriteElementString("WorkSheetRecalc", this.WorkSheetRecalc.ToString(System.Globalization.CultureInfo.InvariantCulture));

      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "Navigation")
      {
        throw new System.Exception("Unexpected Node");
      }

      // A self-closing Navigation leaves every property as it was; ActionButton.ReadXml passes a
      // fresh instance, so that means defaults.
      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read(); //start of some node

      //finish reading
      while (true)
      {
        // Each case reads a whole element and leaves the reader on the next node, so the loop
        // needs no extra Read. Whitespace has an empty LocalName and goes to default.
        switch (reader.LocalName)
        {
          case "AutoTitles":
            AutoTitles = IsTrue(reader.ReadElementContentAsString());
            break;
          case "IsMappingFormula":
            IsMappingFormula = IsTrue(reader.ReadElementContentAsString());
            break;
          case "MappingLiterals":
            // The helper moves the reader past the MappingLiterals end tag itself, and returns
            // null for a self-closing element.
            MappingLiterals = ActionButton.ReadXml(reader, "MappingLiterals");
            break;
          case "ReplaceWindow":
            ReplaceWindow = IsTrue(reader.ReadElementContentAsString());
            break;
          case "SourceObjects":
            SourceObjects = reader.ReadElementContentAsString();
            break;
          case "SourceObjectsFormula":
            SourceObjectsFormula = reader.ReadElementContentAsString();
            break;
          case "SourceTypes":
            SourceTypes = reader.ReadElementContentAsString();
            break;
          case "SourceTypesFormula":
            SourceTypesFormula = reader.ReadElementContentAsString();
            break;
          case "TargetAliases":
            TargetAliases = reader.ReadElementContentAsString();
            break;
          case "TargetAliasesFormula":
            TargetAliasesFormula = reader.ReadElementContentAsString();
            break;
          case "TargetObjects":
            TargetObjects = reader.ReadElementContentAsString();
            break;
          case "TargetObjectsFormula":
            TargetObjectsFormula = reader.ReadElementContentAsString();
            break;
          case "TargetSubsets":
            TargetSubsets = reader.ReadElementContentAsString();
            break;
          case "TargetSubsetsFormula":
            TargetSubsetsFormula = reader.ReadElementContentAsString();
            break;

          case "TargetTypes":
            TargetTypes = reader.ReadElementContentAsString();
            break;
          case "TargetTypesFormula":
            TargetTypesFormula = reader.ReadElementContentAsString();
            break;

          case "TargetValues":
            TargetValues = reader.ReadElementContentAsString();
            break;
          case "TargetValuesFormula":
            TargetValuesFormula = reader.ReadElementContentAsString();
            break;

          case "TargetWorkbookName":
            TargetWorkbookName = reader.ReadElementContentAsString();
            break;
          case "TargetWorksheetName":
            TargetWorksheetName = reader.ReadElementContentAsString();
            break;

          case "UseApporg":
            UseApporg = IsTrue(reader.ReadElementContentAsString());
            break;
          case "WorkSheetRecalc":
            // Throws if the text is not a valid Int16; for example, 40000 overflows.
            WorkSheetRecalc = Int16.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
            break;

          // Reached only at the end tag, since the start tag was consumed before the loop.
          case "Navigation":
            reader.Read(); // Advance to _after_ the end element.
            return;
          default:
            // Skip moves past an unknown element together with all its nested content.
            reader.Skip();
            break;
        }
      }
    }
    #endregion
  }
}
