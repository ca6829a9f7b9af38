using System;

using TalmeVio.Collections;

namespace TalmeVio.Model
{
    /// <summary>
    /// Interface for an object that combines an <see cref="IGuidObject"/> with an object of the same underlying type,
    /// usually passed as a parameter to the to the IGuidObject's property changed callback.
    /// </summary>
    public interface IGuidObjectSelectionItem
    {
        /// <summary>
        /// Pairs the Guid of the object with a value of its type, which is passed to
        /// property-changed callbacks.
        /// </summary>
        Guid Guid
        {
            get;
        }

        object Object
        {
            get;
        }
    }
}
