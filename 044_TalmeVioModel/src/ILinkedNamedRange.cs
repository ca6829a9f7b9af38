using System;
using System.Xml.Serialization;

using TalmeVio.Xml.Serialization;


namespace TalmeVio.Model
{
    /// <summary>
    /// Interface for IEmbeddedObject.NamedRanges list enumerations
    /// </summary>
    public interface ILinkedNamedRange
    {
        /// <summary>
        /// Name of Parameter
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Scoped at Workbook or Worksheet level? This is used for get/set of Named Range objects
        /// </summary>
        Name.Scopes Scope { get; }
    }
}
