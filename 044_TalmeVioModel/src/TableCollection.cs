/*
 * Collection of tables serialised under a "tables" element, with Guid lookup and a factory that
 * picks the table class from each element's type attribute.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{

    public class TableCollection : SerialisableObjectCollection<Table>
    {

        public TableCollection()
            : base("tables")
        {
        }

        /// <summary>
        /// Returns the first table whose Guid equals the key, or null.
        /// </summary>
        public Table this[Guid guid]
        {
            get
            {
                return
                    this.FirstOrDefault(t => t.Guid.Equals(guid));
            }
        }

        /// <summary>
        /// Called for each table element on load. "olap", the TableType that TableOlap reports,
        /// creates a TableOlap and "standard" creates a plain Table; any other value, or a missing
        /// type attribute, throws NotImplementedException.
        /// </summary>
        protected override Table New(XmlReader reader)
        {
            switch (reader.GetAttribute("type"))
            {
                case "standard":
                    return new Table();
                case "olap":
                    return new TableOlap();
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
