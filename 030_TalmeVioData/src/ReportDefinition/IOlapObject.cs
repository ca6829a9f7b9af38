using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    ///     Interface for olap objects ( hierarchies, dimensions, members, sets etc )
    ///     anything with the olap schema columns
    /// </summary>
    public interface IOlapObject : ISerialisableObject, IXmlSerializable
    {
        /// <summary>
        /// Caption and UniqueName are separate settable strings, so two objects can share a caption
        /// and still differ in unique name.
        /// </summary>
        string Caption { get; set; }
        string UniqueName { get; set; }
    }
}
