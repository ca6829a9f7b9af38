/*
 * Builds MDSCHEMA_MEMBERS-style rows for a multidimensional-model accessor by turning each member
 * of one hierarchy from GetHierarchyMembers into a string dictionary. The level and unique-name
 * restrictions are applied lazily, as the caller enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.AnalysisServices;

/// <summary>
/// The members schema rowset of a multidimensional-model accessor, read from its hierarchy members.
/// </summary>
public static class MdqDataAccessorExtensions
{
    /// <summary>
    /// Returns the member rows of the hierarchy named by the MDSCHEMA_MEMBERS restrictions
    /// ([4] hierarchy unique name, [6] level number, [8] member unique name); no hierarchy gives no rows.
    /// </summary>
    public static IEnumerable<Dictionary<string, string>> GetMembers<TMember, TKey>(this IMdqDataAccessor<TMember, TKey> accessor, Connection conn, object[] restrictions)
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        // A restriction beyond a null or short array reads as null, meaning no restriction; values
        // go through the invariant culture, so a level given as the integer 2 matches "2".
        string Restriction(int i) => restrictions != null && restrictions.Length > i ? Convert.ToString(restrictions[i], CultureInfo.InvariantCulture) : null;
        string hierarchy = Restriction(4), level = Restriction(6), uniqueName = Restriction(8);
        if (string.IsNullOrEmpty(hierarchy))
            return Enumerable.Empty<Dictionary<string, string>>();

        // Hierarchy "[Date].[Year]" and key 2020 give "[Date].[Year].&[2020]"; a "]" in the key is
        // doubled, and a null member, such as a missing parent, gives null.
        string UniqueName(IMember<TKey> m) => m == null ? null : $"{hierarchy}.&[{Convert.ToString(m.Key, CultureInfo.InvariantCulture).Replace("]", "]]")}]";

        // The unique-name restriction must exactly match this generated form, case and escaping
        // included; a null Children list counts as zero children.
        return accessor.GetHierarchyMembers(conn, hierarchy).members
            .Where(m => string.IsNullOrEmpty(level) || m.LevelNumber.ToString(CultureInfo.InvariantCulture) == level)
            .Select(m => new Dictionary<string, string>
            {
                ["HIERARCHY_UNIQUE_NAME"] = hierarchy,
                ["MEMBER_UNIQUE_NAME"] = UniqueName(m),
                ["MEMBER_NAME"] = m.Name,
                ["MEMBER_CAPTION"] = m.Caption,
                ["MEMBER_KEY"] = Convert.ToString(m.Key, CultureInfo.InvariantCulture),
                ["LEVEL_NUMBER"] = m.LevelNumber.ToString(CultureInfo.InvariantCulture),
                ["PARENT_UNIQUE_NAME"] = UniqueName(m.Parent),
                ["CHILDREN_CARDINALITY"] = (m.Children?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
            })
            .Where(row => string.IsNullOrEmpty(uniqueName) || row["MEMBER_UNIQUE_NAME"] == uniqueName);
    }
}
