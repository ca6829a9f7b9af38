using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// Interface to describe a filter that has a single value
  /// </summary>
  public interface IFilterValueItem : IFilterItem, ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// The single value is boxed so that one interface serves every column type. Unbox it to the
    /// column's type.
    /// </summary>
    object ValueBoxed { get; }
    IVariable Variable { get; }
  }
}
