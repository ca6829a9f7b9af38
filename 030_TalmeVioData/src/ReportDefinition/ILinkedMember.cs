/*
 * Describes a member tied to other members, dimensions, an axis and a position, and adds the
 * found-location data of IExternalMember plus OLAP naming and XML serialisation.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public interface ILinkedMember : IExternalMember, IOlapObject, ISerialisableObject, IXmlSerializable
  {
    List<string> LinkedMembers { get; }

    int LinkedPosition { get; }

    bool InsertBefore { get; }

    LinkedMemberType LinkedMemberType { get; set; }

    List<string> LinkedDimensions { get; }

    Axes LinkedAxis { get; }
  }
}
