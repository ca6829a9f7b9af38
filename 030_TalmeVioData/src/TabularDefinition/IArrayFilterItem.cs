using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// Interface to deal with items that have multiple values to compare against the filtered column
  /// 
  /// So except any value in the list
  /// </summary>
  public interface IArrayFilterItem : IFilterItem, ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// Several values are compared against one column. Combinator decides how the comparisons for
    /// each value are joined.
    /// </summary>
    object[] ValuesBoxed { get; }
    LogicalTypes Combinator { get; set; }
    IVariable Variable { get; }
  }
}
