/*
 * A serialisable list of CalculatedMeasure items, written and read under a calculatedmeasures
 * wrapper element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class CalculatedMeasureCollection : SerialisableObjectCollection<CalculatedMeasure>
    {
        public CalculatedMeasureCollection() : base("calculatedmeasures") {}
    }
}
