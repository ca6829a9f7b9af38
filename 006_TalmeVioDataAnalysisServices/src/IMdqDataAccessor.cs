using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using Properties = TalmeVio.Data.Properties;

namespace TalmeVio.Data.AnalysisServices;

/// <summary>
/// Data access for multidimensional models, keyed by member type and key type.
/// </summary>
public interface IMdqDataAccessor<TMember,TKey> : IDataAccessor, IRawDataAccessor
    where TMember : IMember<TKey>
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Returns the list of all Members for a Hierarchy
    /// </summary>
    HierarchyMembers<TMember,TKey> GetHierarchyMembers(Connection conn, string hierarchy);

    HierarchyMembersNavigator<TMember,TKey> GetHierarchyMemberNavigator(Connection conn, string hierarchy);

    /// <summary>
    /// inserts a member into the cube
    /// </summary>
    /// <returns>The Member Actual Values</returns>
    Dictionary<string, string> CreateMember(Connection conn, string hierarchy, TMember member);
}
