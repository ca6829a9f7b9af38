using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A dictionary that writes itself to Xml. Keys in NonPersistedKeys are left out while persisting
    /// (SerialisableObject.Persisting), e.g. security tokens of a connection.
    /// </summary>
    public interface ISerialisableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ISerialisableObject
    {
        ICollection<TKey> NonPersistedKeys { get; }

        /// <summary>
        /// Reads a "suppressedKeys" element into NonPersistedKeys.
        /// </summary>
        void ReadNonPersistedKeys(XmlReader reader, Func<string, TKey> parse);

        /// <summary>
        /// Writes NonPersistedKeys as a "suppressedKeys" element (nothing when there are none).
        /// </summary>
        void WriteNonPersistedKeys(XmlWriter writer, Func<TKey, string> toString);
    }
}
