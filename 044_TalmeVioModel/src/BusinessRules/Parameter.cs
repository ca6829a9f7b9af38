/*
 * Defines a named value bound to a database and cube, plus a plain list type that holds such
 * parameters.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
  public class Parameter : ICubeRestrictedObject
  {
    public string Database { get; set; }
    public string Cube { get; set; }
    public string Name { get; set; }
    public object Value { get; set; }

  }

  public class ParameterCollection : System.Collections.Generic.List<Parameter>
  {
  }

}
