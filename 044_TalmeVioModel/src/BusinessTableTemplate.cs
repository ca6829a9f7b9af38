/*
 * Defines a serialisable template for a business table: time hierarchy settings, per-rule-type
 * selections and an ordered set of template columns, each saved to and restored from XML. Every
 * class reads its own element with the same pattern: attributes first, then child elements in a
 * loop. The loop dispatches on the local name, skips unknown elements and returns after stepping
 * past its own closing tag. Template columns are identified by a Guid, and rowset columns built
 * for a spreadsheet carry that Guid, so a spreadsheet column index can be traced back to its
 * template column. The model-interface methods gather variables, driving ranges and dimension
 * objects from all columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
  public class BusinessTableTemplate : SerialisableObject
  {
    /// <summary>
    /// Written as its integer value in the originaltemplate attribute, so member order must stay
    /// fixed for stored templates to read back the same.
    /// </summary>
    public enum PredefinedTypes 
    {
      None,
      Ibcs1,
      Ibcs2,
      Ibcs3,
      Ibcs4,
      YearlyButterfly,
      Ibcs2PL,
      Ibcs4PL,
      Ibcs2FC,
      Ibcs4FC,
      ActualPlanVariance,
      YearOnYear,
      ActualPlanVarianceHTML,
      ActualForecastVarianceHTML,
      ActualPlanForecastOverTime,
      LightheadedPYvAC,
      LightheadedPlvAC,
      LightheadedForecastvAC,
      ActualsTrendWithPeriod
    }
    public PredefinedTypes OriginalTemplate { get; set; }
    public string TimeYearHierarchy { get; set; }
    public string TimeYearHierarchyYearLevel { get; set; }
    public string TimeMonthHierarchy { get; set; }
    public string TimeMonthHierarchyYearLevel { get; set; }
    /// <summary>
    /// Holds at most one selection per rule type; the setter is private, so callers change entries
    /// rather than replace the dictionary.
    /// </summary>
    public Dictionary<RuleTypes,BusinessTableTemplateRuleSelection> RuleSelections { get; private set; }
    public BusinessTableTemplateColumnCollection Columns { get; private set; }
    public bool SpacerColumns { get; set; }
    public bool ShowAccountIndicator { get; set; }
    public bool DrillBeforeParent { get; set; }
    public TalmeVio.Model.BusinessChartPart.CustomisationInformation CustomisationInfo { get; private set; }
    /// <summary>
    /// SpacerColumns and DrillBeforeParent default to true, the other flag to false and the
    /// hierarchy strings to null; ReadXml only overwrites what the XML holds.
    /// </summary>
    public BusinessTableTemplate()
    {
      SpacerColumns = true;
      DrillBeforeParent = true;

      Columns = new BusinessTableTemplateColumnCollection();
      RuleSelections = new Dictionary<RuleTypes, BusinessTableTemplateRuleSelection>();

      CustomisationInfo = new BusinessChartPart.CustomisationInformation();
    }
    /// <summary>
    /// Flags go out as attributes and the hierarchy names as child elements, followed by rule
    /// selections, columns and customisation info; ReadXml dispatches by element name, so it
    /// doesn't depend on this child order.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("businesstabletemplate");
      writer.WriteAttributeString("originaltemplate", ((int)OriginalTemplate).ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("spacercols", BoolToString(SpacerColumns));
      writer.WriteAttributeString("accountindicator", BoolToString(ShowAccountIndicator));
      writer.WriteAttributeString("drillbeforeparent", BoolToString(DrillBeforeParent));
      writer.WriteElementString("timeyearhier", TimeYearHierarchy);
      writer.WriteElementString("timeyearhieryearlevel", TimeYearHierarchyYearLevel);
      writer.WriteElementString("timemonthhier", TimeMonthHierarchy);
      writer.WriteElementString("timemonthhieryearlevel", TimeMonthHierarchyYearLevel);
      WriteRuleSelections(writer);
      Columns.WriteXml(writer);
      CustomisationInfo.WriteXml(writer);
      writer.WriteEndElement();

    }
    void WriteRuleSelections(XmlWriter writer)
    {
      // With no selections the whole ruletypeselections element is left out; reading such XML
      // leaves RuleSelections as it was.
      if (RuleSelections.Count == 0) return;

      writer.WriteStartElement("ruletypeselections");
      foreach (KeyValuePair<RuleTypes, BusinessTableTemplateRuleSelection> kv in RuleSelections)
      {
        writer.WriteStartElement("ruletypeselection");
        // The rule type key sits on the wrapper element as an invariant-culture integer, and the
        // selection is written as its child.
        writer.WriteAttributeString("ruletype", ((int)kv.Key).ToString(CultureInfo.InvariantCulture));

        kv.Value.WriteXml(writer);

        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }
    void ReadRuleSelections(XmlReader reader)
    {
      if (reader.LocalName != "ruletypeselections") throw new Exception("Unexpected Node");

      // Cleared first, so reading replaces any existing selections rather than merging with them.
      RuleSelections.Clear();

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "ruletypeselections":
            reader.Read();
            return;

          case "ruletypeselection":
            // The key is parsed from the wrapper's attribute before the reader leaves the wrapper;
            // then the inner ruleselection element is read and the following Read steps past the
            // wrapper's end tag.
            RuleTypes rt = (RuleTypes)Int32.Parse(reader.GetAttribute("ruletype"), CultureInfo.InvariantCulture);
            reader.Read();

            var rts = new BusinessTableTemplateRuleSelection();
            rts.ReadXml(reader);

            reader.Read();

            // Dictionary.Add throws ArgumentException if two wrappers carry the same rule type.
            RuleSelections.Add(rt, rts);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }
    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "businesstabletemplate") throw new Exception("Unexpected Node");

      // Captured before moving onto the attributes, because IsEmptyElement is false once the
      // reader sits on an attribute.
      bool emptyNode = reader.IsEmptyElement;
      // Unrecognised attributes are ignored.
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "originaltemplate":
            OriginalTemplate = (PredefinedTypes)Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;
          case "spacercols":
            SpacerColumns = IsTrue(reader.Value);
            break;
          case "accountindicator":
            ShowAccountIndicator = IsTrue(reader.Value);
            break;
          case "drillbeforeparent":
            DrillBeforeParent = IsTrue(reader.Value);
            break;
        }
      }

      if (emptyNode)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "businesstabletemplate":
            reader.Read();
            return;

          case "timehier": // Backwards compatibility: timehier and timelevel no longer exist
            // The older single value sets both the year and the month variant, so a later
            // timeyearhier or timemonthhier element overrides its own half.
            TimeYearHierarchy = TimeMonthHierarchy = reader.ReadElementContentAsString();
            break;

          case "timelevel":
            TimeYearHierarchyYearLevel = TimeMonthHierarchyYearLevel = reader.ReadElementContentAsString();
            break;

          case "timeyearhier":
            TimeYearHierarchy = reader.ReadElementContentAsString();
            break;

          case "timeyearhieryearlevel":
            TimeYearHierarchyYearLevel = reader.ReadElementContentAsString();
            break;

          case "timemonthhier":
            TimeMonthHierarchy = reader.ReadElementContentAsString();
            break;

          case "timemonthhieryearlevel":
            TimeMonthHierarchyYearLevel = reader.ReadElementContentAsString();
            break;

          case "ruletypeselections":
            ReadRuleSelections(reader);
            break;

          case "businesstabletemplatecolumns":
            Columns.ReadXml(reader);
            break;

          case "custominfo":
            CustomisationInfo.ReadXml(reader);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }

    #region Model Interface

    //This is here to support the model interface
    internal IEnumerable<IVariable> GetVariables()
    {
      // The set of columns is fixed when this runs, but each column's variable sequence is an
      // iterator and only runs when the result is enumerated.
      IEnumerable<IVariable> res = Enumerable.Empty<IVariable>();
      foreach (BusinessTableTemplateColumn col in Columns)
        res = res.Concat(col.GetVariables());
      return res;
    }

    internal IEnumerable<Range> GetDrivingRanges(TalmeVio.Data.ReportDefinition.Report rep)
    {
      IEnumerable<Range> res = Enumerable.Empty<Range>();
      foreach (BusinessTableTemplateColumn col in Columns)
        res = res.Concat(col.GetDrivingRanges(rep));
      return res;
    }

    public IEnumerable<Object> GetReportObjects()
    {
      return Columns.SelectMany(c => c.GetReportObjects());
    }

    #endregion

    /// <summary>
    /// A spacer column resolves to the column on its right, so a spacer at index 3 looks at index
    /// 4; an in-cell chart column resolves to the column it is based on. The result is the template
    /// column whose Guid the resolved column carries. It is null if the resolved column is not a
    /// template rowset column or if no column has that Guid.
    /// </summary>
    public BusinessTableTemplateColumn GetTemplateColumnFromSpreadsheetColumn(Table table, int columnIndex)
    {
      RowsetColumn col = table.SpreadsheetColumns[columnIndex];
      if (col is Table.SpacerRowsetColumn)
        col = table.SpreadsheetColumns[columnIndex + 1];
      else
      {
        Table.InCellChartRowsetColumn inCell = col as Table.InCellChartRowsetColumn;
        if (inCell != null)
          col = inCell.BasedOn;
      }

      BusinessTableTemplateRowsetColumn itrc = col as BusinessTableTemplateRowsetColumn;
      if (itrc != null)
      {
        return Columns[itrc.TemplateColumn];
      }

      return null;
    }
  }

  /// <summary>
  /// One column of the template; Type decides which of the type-specific members below are written
  /// to XML.
  /// </summary>
  public class BusinessTableTemplateColumn : SerialisableObject
  {
    public class ExpressionPartCollection : SerialisableObjectCollection<ExpressionPart>
    {
      public ExpressionPartCollection()
        : base("expressionparts")
      {
      }
    }

    /// <summary>
    /// A dimension slice with an optional calculation kind, held in ExpressionParts.
    /// </summary>
    public class ExpressionPart : SerialisableObject
    {
      public DimensionCollection Slice { get; private set; }
      public MdxCalculationTemplate.Types? Calculation { get; set; }
      public ExpressionPart()
      {
        Slice = new DimensionCollection("slice");
      }
      public override void WriteXml(XmlWriter writer)
      {
        writer.WriteStartElement("exprpart");
        // calc is omitted when Calculation is null, and ReadXml leaves Calculation unchanged when
        // the attribute is absent.
        if (Calculation.HasValue)
          writer.WriteAttributeString("calc", ((int)Calculation.Value).ToString(CultureInfo.InvariantCulture));

        Slice.WriteXml(writer);

        writer.WriteEndElement();
      }
      public override void ReadXml(XmlReader reader)
      {
        if (reader.LocalName != "exprpart") throw new Exception("Unexpected Node");

        bool emptyNode = reader.IsEmptyElement;
        while (reader.MoveToNextAttribute())
        {
          switch (reader.Name)
          {
            case "calc": Calculation = (MdxCalculationTemplate.Types)Int32.Parse(reader.Value, CultureInfo.InvariantCulture); break;

            default: break;
          }
        }

        if (emptyNode)
        {
          reader.Read();
          return;
        }

        reader.Read();
        while (true)
        {
          switch (reader.LocalName)
          {
            case "exprpart":
              reader.Read();
              return;

            case "slice":
              Slice.ReadXml(reader);
              break;

            default:
              reader.Skip();
              break;
          }
        }

      }
    }

    public enum Types
    {
      RowMember,
      MdxExpression,
      ColumnValue
    }

    public Guid Guid { get; set; }
    public IVariable<string> Name { get; set; }
    public Types Type { get; set; }
    public List<IVariable<string>> CaptionTemplates { get; private set; }
    public Dictionary<int, string[]> Captions { get; set; }

    // Types.RowMember
    public int RowMemberIndex { get; set; }

    // Types.MdxExpression
    public string Expression { get; set; }
    public ExpressionPartCollection ExpressionParts { get; private set; }
    public IVariable<RuleTypes> RuleType { get; set; }
    public MicroChartTypes? ChartType { get; set; }
    public DimensionCollection OuterTuple { get; private set; }
    
    public BusinessTableTemplateColumn()
    {
      // A new column gets a fresh Guid; ReadXml replaces it with the stored one, so rowset columns
      // that reference it still resolve after a save and reload.
      Guid = Guid.NewGuid();
      CaptionTemplates = new List<IVariable<string>>();
      ExpressionParts = new ExpressionPartCollection();
      OuterTuple = new DimensionCollection("outertuple");
    }

    //This is here to support the model interface
    internal IEnumerable<IVariable> GetVariables()
    {
      // Yields Name and RuleType as they are, then each caption template.
      yield return Name;
      yield return RuleType;

      // Caption
      foreach (IVariable<string> rvCaption in CaptionTemplates)
        yield return rvCaption;
    }

    /// <summary>
    /// Collates the driving ranges not using dictionary but we don't need a dictionary anyway because the dimension gets passed into the driving function
    /// </summary>
    internal IEnumerable<Range> GetDrivingRanges(TalmeVio.Data.ReportDefinition.Report rep)
    {
      // Collects ranges from Name and RuleType when they are range variables and from caption
      // templates that are range variables. It then adds the ranges from each non-empty expression
      // part slice and from the outer tuple.
      IEnumerable<Range> res = Enumerable.Empty<Range>();

      // Name
      IRangeVariable rv = Name as IRangeVariable;
      if (rv != null)
        res = res.ConcatOne(rv.Range);

      // Rule Type
      IRangeVariable rvRT = RuleType as IRangeVariable;
      if (rvRT != null)
        res = res.ConcatOne(rvRT.Range);

      // Caption
      res = res.Concat(CaptionTemplates.OfType<IRangeVariable>().Select(rv2 => rv2.Range));

      // Expression Parts
      foreach (ExpressionPart p in ExpressionParts.Where(p => p.Slice.Count > 0))
      {
        List<Range> exp = RangeDrivenReportExtensions.GetDrivingRanges(rep, false, p.Slice);
        if (exp.Count > 0)
          res = res.Concat(exp);
      }

      // Outer Tuple
      if (OuterTuple.Count > 0)
      {
        List<Range> ranges = RangeDrivenReportExtensions.GetDrivingRanges(rep, false, OuterTuple);
        if (ranges.Count > 0)
          res = res.Concat(ranges);
      }

      return res;
    }

    internal IEnumerable<Object> GetReportObjects()
    {
      // Flattens the dimensions of every expression part slice, then appends the outer tuple's
      // dimensions.
      return ExpressionParts.SelectMany((part) => part.Slice).Concat(OuterTuple);
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("businesstabletemplatecolumn");
      writer.WriteAttributeString("guid", Guid.ToString());
      writer.WriteAttributeString("type", ((int)Type).ToString(CultureInfo.InvariantCulture));

      if (Name != null)
        Name.WriteXml(writer, "name");

      CaptionTemplates.WriteXml(writer, "captionTemplates");

      // ColumnValue columns write only guid, type, name and caption templates. RowMember adds its
      // index. MdxExpression adds the expression, the parts, the optional rule and chart types,
      // and the outer tuple.
      switch (Type)
      {
        case Types.RowMember:
          writer.WriteElementString("rowMemIdx", RowMemberIndex.ToString(CultureInfo.InvariantCulture));
          break;

        case Types.MdxExpression:
          writer.WriteElementString("expression", Expression);
          ExpressionParts.WriteXml(writer);
          if (RuleType != null)
            RuleType.WriteXml(writer, "RuleType");
          if (ChartType != null)
            writer.WriteElementString("chartType", ((int)ChartType).ToString(CultureInfo.InvariantCulture));
          OuterTuple.WriteXml(writer);
          break;
      }

      writer.WriteEndElement();
    }
    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "businesstabletemplatecolumn") throw new Exception("Unexpected Node");

      // Captured before walking the attributes, because IsEmptyElement no longer holds once the
      // reader is on an attribute.
      bool emptyNode = reader.IsEmptyElement;
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "guid":
            Guid = new Guid(reader.Value);
            break;

          case "type":
            Type = (Types)Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
            break;
        }
      }

      if (emptyNode)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "businesstabletemplatecolumn":
            reader.Read();
            return;

          case "captionTemplates":
            CaptionTemplates.ReadXml(this, reader, "captionTemplates");
            break;

          case "rowMemIdx":
            RowMemberIndex = reader.ReadElementContentAsInt();
            break;

          case "expression":
            Expression = reader.ReadElementContentAsString();
            break;

          case "expressionparts":
            // A fresh collection is created before reading, so the parts read replace existing
            // ones; OuterTuple below is read into its existing instance instead.
            ExpressionParts = new ExpressionPartCollection();
            ExpressionParts.ReadXml(reader);
            break;

          case "ruleType":
            // A lowercase ruleType element holds a bare integer, which is wrapped in a
            // RuleTypeVariable.
            RuleType = new RuleTypeVariable((RuleTypes)reader.ReadElementContentAsInt());
            break;

          case "chartType":
            ChartType = (MicroChartTypes)reader.ReadElementContentAsInt();
            break;
          case "outertuple":
            OuterTuple.ReadXml(reader);
            break;

          default:
            {
              // Support legacy single fields
              IVariable v = ReadUnknownElement(reader) as IVariable;
              if (v != null)
              {
                switch (v.Name)
                {
                  case "name":
                    Name = v as IVariable<string>;
                    break;
                    
                  case "RuleType":
                    RuleType = v as IVariable<RuleTypes>;
                    break;
                }
              }
              break;
            }
        }
      }
    }

  }

  public class BusinessTableTemplateColumnCollection : SerialisableObjectCollection<BusinessTableTemplateColumn>
  {
    public BusinessTableTemplateColumnCollection()
      : base("businesstabletemplatecolumns")
    {
    }

    /// <summary>
    /// Linear search that returns the first column with this Guid, or null when none matches.
    /// </summary>
    public BusinessTableTemplateColumn this[Guid guid]
    {
      get
      {
        return this.Where(c => c.Guid == guid).FirstOrDefault();
      }
    }
  }

  /// <summary>
  /// A rowset column tagged with the Guid of the template column that produced it.
  /// </summary>
  public class BusinessTableTemplateRowsetColumn : RowsetColumn
  {
    public Guid TemplateColumn { get; private set; }

    public BusinessTableTemplateRowsetColumn(int index, string field, string caption, DataTypes dataType, Guid templateColumn) : base(index, field, caption, dataType, 0)
    {
      TemplateColumn = templateColumn;
    }

    public BusinessTableTemplateRowsetColumn(RowsetColumn column, Guid templateColumn) : this(column.Index, column.FieldName, column.Caption, column.DataType, templateColumn)
    {
    }

    /// <summary>
    /// The clone keeps TemplateColumn, so lookups from the copy still find the same template
    /// column.
    /// </summary>
    public override RowsetColumn Clone()
    {
      return new BusinessTableTemplateRowsetColumn(Index, FieldName, Caption, DataType, TemplateColumn);
    }
  }

  /// <summary>
  /// Pairs a selection item with a dimension slice; the rule type it belongs to is stored on the
  /// enclosing ruletypeselection element.
  /// </summary>
  public class BusinessTableTemplateRuleSelection : SerialisableObject
  {
    public SelectionItem Item { get; set; }
    public DimensionCollection Slice { get; private set; }

    public BusinessTableTemplateRuleSelection()
    {
      Slice = new DimensionCollection("slice");
    }

    public BusinessTableTemplateRuleSelection(SelectionItem item) : this()
    {
      Item = item;
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("ruleselection");

      // Item is wrapped in an item element so ReadXml can find it by name; Item must be set before
      // writing.
      writer.WriteStartElement("item");
      Item.WriteXml(writer);
      writer.WriteEndElement();

      Slice.WriteXml(writer);

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "ruleselection") throw new Exception("Unexpected Node");

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "ruleselection":
            reader.Read();
            return;

          case "item":
            // Steps into the item element, reads the selection item from its content, then steps
            // past the item end tag.
            reader.Read();
            SelectionItem si;
            SelectionItem.TryReadSelectionItem(this, reader, out si);
            Item = si;
            reader.Read();
            break;

          case "slice":
            Slice.ReadXml(reader);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }
  }
}
