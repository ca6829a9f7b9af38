/*
 * List of cube members serialised under a cubecommentmembers element, with a display string and a
 * lookup by member name.
 */
namespace TalmeVio.Model.CubeComments
{
    using System.Linq;
    using System.Xml;

    public class CubeCommentMemberCollection : TalmeVio.Xml.Serialization.SerialisableObjectCollection<CubeCommentMember>
    {
        public CubeCommentMemberCollection() :
            base("cubecommentmembers")
        {
        }

        public override string ToString()
        {
            // Orders by Hierarchy and takes Caption, or Member when Caption is null or empty.
            // Example: entries in hierarchies B and A, with caption "x" and with empty caption and
            // member "[m]", give "[m]" then "x", passed to Join with ", ".
            return StringExtensions.Join(this.OrderBy((mem) => { return mem.Hierarchy; }).Select((mem) => { return string.IsNullOrEmpty(mem.Caption) ? mem.Member : mem.Caption; }), ", ");
        }

        public bool ContainsMember(string strMem)
        {
            // Matches Member exactly and case-sensitively, ignoring Caption.
            return this.Exists((mem) => { return mem.Member == strMem; });
        }
    }
}
