using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class HierarchyCollection : SerialisableObjectCollection<Hierarchy>
    {
        public HierarchyCollection() : base("hierarchies") {}
    }
}
