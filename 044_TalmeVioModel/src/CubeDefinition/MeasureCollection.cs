/*
 * A serialisable list of Measure items under a measures wrapper element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class MeasureCollection : SerialisableObjectCollection<Measure>
    {
        public MeasureCollection() : base("measures") {}
    }
}
