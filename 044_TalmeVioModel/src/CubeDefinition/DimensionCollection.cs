/*
 * A serialisable list of Dimension items kept under a dimensions wrapper element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class DimensionCollection : SerialisableObjectCollection<Dimension>
    {
        public DimensionCollection() : base("dimensions") {}
    }
}
