/*
 * A serialisable list of Level items under a levels wrapper element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class LevelCollection : SerialisableObjectCollection<Level>
    {
        public LevelCollection() : base("levels") {}
    }
}
