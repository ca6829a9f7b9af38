/*
 * Describes a Power BI tile (its dashboard, tile, report and dataset IDs, a title and a row and
 * column span) and stores it as attributes on a "powerbitile" element. DisplayObject drives the
 * XML through the XmlElementName, WriteAttributes and ReadAttribute overrides. TileCollection
 * groups tiles under "powerbitiles".
 */
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
  public class Tile : DisplayObject
  {
    public Tile()
    {
    }

    public string DashboardID { get; set; }
    public string TileID { get; set; }
    public string Title { get; set; }
    public int RowSpan { get; set; }
    public int ColSpan { get; set; }
    public string ReportID { get; set; }
    public string DataSetID { get; set; }

    protected override string XmlElementName => "powerbitile";

    protected override void WriteAttributes(XmlWriter writer)
    {
      writer.WriteAttributeString("dashboardid", DashboardID);
      writer.WriteAttributeString("tileid", TileID);
      writer.WriteAttributeString("title", Title);
      // The spans are written with the invariant culture so that ReadAttribute can parse them back
      // the same way in any locale.
      writer.WriteAttributeString("rowspan", RowSpan.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("colspan", ColSpan.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("reportid", ReportID);
      writer.WriteAttributeString("datasetid", DataSetID);
    }

    /// <summary>
    /// Handles one attribute per call and ignores names it does not know. int.Parse throws if
    /// rowspan or colspan is not a whole number.
    /// </summary>
    protected override void ReadAttribute(XmlReader reader)
    {
      switch (reader.Name)
      {
        case "dashboardid":
          DashboardID = reader.Value;
          break;
        case "tileid":
          TileID = reader.Value;
          break;
        case "title":
          Title = reader.Value;
          break;
        case "rowspan":
          RowSpan = int.Parse(reader.Value, CultureInfo.InvariantCulture);
          break;
        case "colspan":
          ColSpan = int.Parse(reader.Value, CultureInfo.InvariantCulture);
          break;
        case "reportid":
          ReportID = reader.Value;
          break;
        case "datasetid":
          DataSetID = reader.Value;
          break;
      }

    }
  }

  /// <summary>
  /// A serialisable list of tiles under a "powerbitiles" element.
  /// </summary>
  public class TileCollection : SerialisableObjectCollection<Tile>
  {
    public TileCollection() : base("powerbitiles")
    {
    }
  }
}
