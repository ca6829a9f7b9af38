using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// An interface to model items that use an operator.
  /// E.g.
  /// 
  /// "Customer" is either:
  /// * "Equal To" STRING
  /// * Contains STRING
  /// 
  /// </summary>
  public interface IComparisonFilterItem : IFilterItem, ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// Operator applies to the item's value. EqualTo is the default when the field is unset.
    /// </summary>
    TalmeVio.ComparisonOperators Operator { get; set; }
  }
}
