/*
 * Abstract base for serialisable data sources, giving each instance one field list created in the
 * constructor.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public abstract class Table : SerialisableObject, IDataSource
    {
        public Table()
        {
            this.Fields = new FieldCollection();
        }

        public FieldCollection Fields { get; private set; }
    }
}
