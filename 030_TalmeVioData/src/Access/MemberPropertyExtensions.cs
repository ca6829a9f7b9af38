using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public static class MemberPropertyExtensions
    {
        /// <summary>
        /// The cube's member properties for readers that name what they want: includeProperties takes in
        /// the system properties with the user-defined ones (hidden ones stay out), and without
        /// includeMemberCaption the MEMBER_CAPTION property is left out, as its column is made apart.
        /// </summary>
        public static List<Dictionary<string, string>> GetMemberProperties(this IDataAccessor accessor, Connection conn, bool includeProperties, bool includeMemberCaption)
        {
            return accessor.GetMemberProperties(conn, includeProperties, false)
                .Where(prop => includeMemberCaption || !prop.TryGetValue("PROPERTY_NAME", out var name) || name != "MEMBER_CAPTION")
                .ToList();
        }
    }
}
