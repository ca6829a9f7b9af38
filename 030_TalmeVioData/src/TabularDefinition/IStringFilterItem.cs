using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// Interface to model items with single value string comparison
  /// </summary>
  public interface IStringFilterItem : IComparisonFilterItem, IFilterItem, ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// SearchType is set separately from the inherited Operator, so a string comparison depends on
    /// both.
    /// </summary>
    SearchStringTypes SearchType { get; set; }
  }
}
