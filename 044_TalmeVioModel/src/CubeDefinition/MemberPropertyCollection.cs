/*
 * A serialisable list of MemberProperty items under a memberproperties wrapper element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class MemberPropertyCollection : SerialisableObjectCollection<MemberProperty>
    {
        public MemberPropertyCollection() : base("memberproperties") {}
    }
}
