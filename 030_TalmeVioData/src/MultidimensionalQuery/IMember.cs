/*
 * Tree node contract for a hierarchy member: a typed key, name and caption, parent and children
 * links, a level number and a property bag. The two Hierarchize order numbers are its only
 * settable members.
 */
namespace TalmeVio.Data.MultidimensionalQuery
{
    using System;
    using System.Collections.Generic;

    public interface IMember<TKey> where TKey : IEquatable<TKey>
    {
        TKey Key { get; }
        string Name { get; }
        string Caption { get; }
        IMember<TKey> Parent { get; }
        IReadOnlyList<IMember<TKey>> Children { get; }
        int LevelNumber { get; }
        Dictionary<string, object> Properties { get; }
        int HierarchizeOrder { get; set; }
        int HierarchizePostOrder { get; set; }
    }
}
