using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio
{
    /// <summary>
    /// A named, serialisable value whose type is not known to the caller.
    /// Implemented by Variable&lt;T&gt;, the model's RangeVariable and DimensionSlicerVariable.
    /// </summary>
    public interface IVariable : ISerialisableObject
    {
        string Name { get; set; }

        /// <summary>
        /// The value, boxed.
        /// </summary>
        object BoxedValue { get; }

        /// <summary>
        /// The raw value the variable is read from (for a range, the cell value).
        /// </summary>
        object UnderlyingValue { get; }

        /// <summary>
        /// The value as text, as the user would see it.
        /// </summary>
        string FormattedValue { get; }

        /// <summary>
        /// Writes the variable as an element carrying the given name.
        /// </summary>
        void WriteXml(XmlWriter writer, string Name);
    }
}
