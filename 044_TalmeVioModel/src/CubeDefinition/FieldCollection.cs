/*
 * A serialisable list of Field items under a fields element, with lookup by field name.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class FieldCollection : SerialisableObjectCollection<Field>
    {
        public FieldCollection() : base("fields") { }

        /// <summary>
        /// Linear scan with case-sensitive equality that returns the first matching position, or
        /// -1; with duplicate names, later fields are never found.
        /// </summary>
        public int IndexOf(string fieldName)
        {
            for (var i = 0; i < this.Count; i++)
            {
                if (this[i].Name == fieldName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null rather than throwing when no field has the given name.
        /// </summary>
        public Field this[string fieldName]
        {
            get
            {
                int index = this.IndexOf(fieldName);
                if (index != -1)
                {
                    return this[index];
                }

                return null;
            }
        }
    }
}
