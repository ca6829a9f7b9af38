using System;

namespace TalmeVio.Model
{
    /// <summary>
    /// A collection whose items can be found by their Guid; null when none matches.
    /// </summary>
    public interface IGuidObjectCollection<T>
    {
        T this[Guid guid] { get; }
    }
}
