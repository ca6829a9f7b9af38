/*
 * Contract for a serialisable session calculation that has a kind, an expression text, an ordering
 * value and a declaration comparison.
 */
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public interface ISessionCalculation : ISerialisableObject, IXmlSerializable
  {
    SessionCalculationType Type { get; }
    string Expression { get; set; }
    bool DeclarationMatches(ISessionCalculation other);
    int Order { get; set; }
  }
}
