using System;

namespace TalmeVio
{
    /// <summary>
    /// An object identified by a Guid.
    /// </summary>
    public interface IGuidObject
    {
        Guid Guid { get; }
    }
}
