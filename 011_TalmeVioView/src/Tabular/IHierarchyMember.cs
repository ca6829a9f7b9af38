namespace TalmeVio.View.Tabular
{
    using System.Collections.Generic;

    /// <summary>
    /// A member that lies inside a hierarchy.
    /// </summary>
    public interface IHierarchyMember : IMember
    {
        /// <summary>
        /// Get the current parent hierarchy/level/member values
        /// </summary>
        /// <remarks>
        /// These are the ancestors used when doing the original initial query.
        /// </remarks>
        IEnumerable<object> Ancestors { get; }

        /// <summary>
        /// Get the level number
        /// </summary>
        int LevelNumber { get; }
    }
}
