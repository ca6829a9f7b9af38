using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// All Filter Items need to be identified by a table and column name
  /// Interface that defines this common filter property
  /// </summary>
  public interface IFilterItem : ISerialisableObject, IXmlSerializable
  {
    /// <summary>
    /// TableName and ColumnName together identify the filtered column, since the same column name
    /// may exist in more than one table.
    /// </summary>
    string TableName { get; set; }
    string ColumnName { get; set; }
  }
}
