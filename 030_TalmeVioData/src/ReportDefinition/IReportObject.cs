using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  ///   Raw Save/Load functionality of items in a report.
  /// </summary>
  public interface IReportObject : ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// The IReportObject that owns this object
    /// </summary>
    IReportObject Parent { get; set; }
  }
}
