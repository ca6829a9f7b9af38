/*
 * Typed collection of server calculated members whose XML node name is chosen by the caller. It
 * exposes its parent as a Dimension when the parent is one.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public class ServerCalculatedMemberCollection : OlapObjectCollection<ServerCalculatedMember>
    {
        public ServerCalculatedMemberCollection(string XmlNodeName)
            : base(XmlNodeName)
        {
        }

        public Dimension Dimension => Parent as Dimension;
    }
}
