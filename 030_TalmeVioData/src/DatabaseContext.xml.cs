/*
 * Holds named context items, each a value paired with a read-only flag, in a dictionary keyed by
 * name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Extensions;

namespace TalmeVio.Data
{
    public class DatabaseContext : Dictionary<string, IDatabaseContextItem>, IDatabaseContext
    {
        /// <summary>
        /// Wraps the value in a new item; a name already present makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public IDatabaseContextItem Add(string name, object value, bool readOnly)
        {
            var result = new DatabaseContextItem {Value = value, ReadOnly = readOnly};
            Add(name, result);
            return result;
        }
    }

    public class DatabaseContextItem : IDatabaseContextItem
    {
        public object Value { get; set; }
        public bool ReadOnly { get; set; }
    }
}
