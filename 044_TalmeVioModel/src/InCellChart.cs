/*
 * Stores one in-cell chart as a data source, destination, optional axis and used ranges, a chart
 * type and a positional list of string parameters, and saves it to and loads it from an
 * "incellchart" XML element. GetDrivingRanges picks parameter positions by chart type and
 * evaluates them on the data source's worksheet, so the chart can refresh when those cells change.
 * Setting UserDeleted empties the driving ranges and stops the chart from being written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
#pragma warning disable CS1591
  public class InCellChart : SerialisableObject, IRangeDrivenObject, IGuidObject
  {
    public const string InCellChartDefaultTitle = "InCell Chart";

    /// <summary>
    /// A new Guid is made in the constructor, and ReadXml replaces it with the stored "guid"
    /// attribute, so the value survives a save and a load.
    /// </summary>
    public Guid Guid { get; private set; }

    public Range DataSource { get; set; }

    public Range Destination { get; set; }

    public Range AxisRange { get; set; }
    public Range UsedRange { get; set; }

    public bool DataInColumns { get; set; }
#pragma warning disable CS0114 // Member hides inherited member; missing override keyword
    public MicroChartTypes ChartType { get; set; }
#pragma warning restore CS0114 // Member hides inherited member; missing override keyword
    /// <summary>
    /// Entries are read by position, and a non-empty entry at a position chosen in GetDrivingRanges
    /// is evaluated as a range expression.
    /// </summary>
    public List<string> Parameters { get; private set; }

    public InCellChart() : base()
    {
      this.Parameters = new List<string>();
      this.Guid = Guid.NewGuid();
    }

    public InCellChart(Range datasource, Range destination) : this()
    {
      this.DataSource = datasource;
      this.Destination = destination;
    }

    /// <summary>
    /// When true, GetDrivingRanges returns an empty list and WriteXml writes nothing for this
    /// chart.
    /// </summary>
    public bool UserDeleted { get; private set; }

    public void CheckUserDeleted()
    {
      this.UserDeleted = false;
    }

    #region IRangeDrivenObject Members

    public List<Range> GetDrivingRanges()
    {
      var ranges = new List<Range>();

      // A missing or invalid data source gives an empty list, and no parameter is evaluated.
      if (this.UserDeleted || this.DataSource == null || !this.DataSource.IsValid)
      {
        return ranges;
      }

      ranges.Add(this.DataSource);

      // A chart type not named below adds only the data source.
      switch (this.ChartType)
      {
        case MicroChartTypes.SparkColumns:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 10, 11, 12);
          break;
        case MicroChartTypes.SparkLine:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 11, 12, 14, 15, 16);
          break;
        case MicroChartTypes.SparkBar:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 17, 18, 19);
          break;
        case MicroChartTypes.Bullet:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 1, 10, 12, 14, 15, 17);
          break;
        case MicroChartTypes.SparkIcon:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 3, 4, 5, 6, 12);
          break;
        case MicroChartTypes.SparkHorizon:
          this.AddDrivingRanges(ranges, this.DataSource.Worksheet, 10, 11);
          break;
      }

      return ranges;
    }

    public bool RefreshOnDrivingCellChange
    {
      get { return true; }
    }

    /// <summary>
    /// An index at or past the end of Parameters is skipped, so with 12 entries and indexes 10, 11,
    /// 12 only positions 10 and 11 are checked.
    /// </summary>
    private void AddDrivingRanges(List<Range> ranges, Worksheet sheet, params int[] indexes)
    {
      foreach (var index in indexes)
      {
        if (index < this.Parameters.Count && !string.IsNullOrEmpty(this.Parameters[index]))
        {
          // A null result from EvaluateRange is left out of the list.
          var range = sheet.EvaluateRange(this.Parameters[index]);
          if (range != null)
            ranges.Add(range);
        }
      }
    }

    #endregion IRangeDrivenObject Members

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "incellchart")
        throw new System.Exception("Unexpected Node");

      // Read before moving through the attributes, because after MoveToNextAttribute the reader is
      // on an attribute node.
      var isEmpty = reader.IsEmptyElement;

      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "guid":
            this.Guid = new Guid(reader.Value);
            break;
          case "charttype":
            // The chart type is stored as its integer value, and int.Parse throws if the text is
            // not a number.
            this.ChartType = (MicroChartTypes)int.Parse(reader.Value);
            break;
          case "dataincolumns":
            this.DataInColumns = SerialisableObject.IsTrue(reader.Value);
            break;
        }
      }


      // A self-closing element has no children, so one Read moves past it.
      if (isEmpty)
      {
        reader.Read();
        return;
      }
      reader.Read();
      // The loop ends only on the closing "incellchart" tag, and elements with unknown names are
      // skipped.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "incellchart":
            reader.Read();
            return;
          case "datasource":
            // Read steps into the wrapper to the range element, and the Read after parsing moves
            // past the wrapper's end tag.
            reader.Read();
            this.DataSource = base.ReadUnknownElement(reader) as Range;
            reader.Read();
            break;
          case "destination":
            reader.Read();
            this.Destination = base.ReadUnknownElement(reader) as Range;
            reader.Read();
            break;
          case "axisrange":
            reader.Read();
            this.AxisRange = base.ReadUnknownElement(reader) as Range;
            reader.Read();
            break;
          case "usedrange":
            reader.Read();
            this.UsedRange = base.ReadUnknownElement(reader) as Range;
            reader.Read();
            break;
          case "parameters":
            this.Parameters.ReadXml(reader, "parameters", "parameter");
            break;
          default:
            reader.Skip();
            break;
        }
      }
    }

    public override void WriteXml(XmlWriter writer)
    {
      // Nothing is written, not even an empty element, for a deleted chart.
      if (this.UserDeleted) { return; }

      writer.WriteStartElement("incellchart");

        writer.WriteAttributeString("guid", this.Guid.ToString());

      writer.WriteAttributeString("charttype", ((int)this.ChartType).ToString());
      // bool.ToString writes "True" or "False".
      writer.WriteAttributeString("dataincolumns", this.DataInColumns.ToString());

      // A null range writes no element, so on reading that property keeps its current value.
      if (this.DataSource != null)
      {
        writer.WriteStartElement("datasource");
        Workbook.WriteRangeElement(writer, this.DataSource, false);
        writer.WriteEndElement();
      }

      if (this.Destination != null)
      {
        writer.WriteStartElement("destination");
        Workbook.WriteRangeElement(writer, this.Destination, false);
        writer.WriteEndElement();
      }

      if (this.AxisRange != null)
      {
        writer.WriteStartElement("axisrange");
        Workbook.WriteRangeElement(writer, this.AxisRange, false);
        writer.WriteEndElement();
      }
      if (this.UsedRange != null)
      {
        writer.WriteStartElement("usedrange");
        Workbook.WriteRangeElement(writer, this.UsedRange, false);
        writer.WriteEndElement();
      }
        // Parameters are written last, after all of the range elements.
        this.Parameters.WriteXml(writer, "parameters", "parameter", false);

      writer.WriteEndElement();
    }
  }
#pragma warning restore CS1591
}
