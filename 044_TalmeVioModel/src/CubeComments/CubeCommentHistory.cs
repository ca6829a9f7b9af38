/*
 * List of CubeCommentAudit entries that passes cubecomments to its base as the element name, the
 * same name CubeCommentCollection uses.
 */
namespace TalmeVio.Model.CubeComments
{
    public class CubeCommentHistory : TalmeVio.Xml.Serialization.SerialisableObjectCollection<CubeCommentAudit>
    {
        public CubeCommentHistory()
            : base("cubecomments")
        {
        }
    }
}
