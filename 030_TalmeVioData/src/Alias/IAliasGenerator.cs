/*
 * Contract that resolves an alias string for a member from its unique name, caption or properties
 * using the Try pattern, lists the property names it needs, and is XML-serialisable.
 */
namespace TalmeVio.Data.Alias
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using TalmeVio.Xml.Serialization;

    public interface IAliasGenerator : ISerialisableObject, IXmlSerializable
    {
        bool TryResolve(IDictionary<string, string> obj, out string val);

        bool TryResolve(string uniqueName, string caption, IDictionary<string, string> props, out string val);

        IEnumerable<string> GetRequiredProperties();
    }
}
