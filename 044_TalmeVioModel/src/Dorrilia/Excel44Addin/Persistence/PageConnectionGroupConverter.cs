using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Persistence
{
    /// <summary>
    /// Provides JSON.NET serialization and deserialization for instances of <see cref="PageConnectionGroup"/>.
    /// </summary>
    /// <remarks>
    /// Sourced from https://stackoverflow.com/questions/32760068/json-net-how-to-serialize-an-igrouping-using-system-linq with modification for the additional properties of <see cref="PageConnectionGroup"/>.
    /// As with <see cref="GroupingConverter"/>, we can just convert to a KeyValuesGroup.
    /// </remarks>
    public class PageConnectionGroupConverter : JsonConverter
    {
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }

        public override bool CanConvert(Type objectType)
        {
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            // Exact type match only, so subclasses of PageConnectionGroup are not handled by this
            // converter.
            return objectType == typeof(PageConnectionGroup);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            if (objectType != typeof(PageConnectionGroup))
                throw new ArgumentException($"{objectType.Name} is not a PageConnectionGroup");
            // Deserialises to the private flat shape first so the extra dimension and selected
            // member properties are restored along with key and values.
            return (serializer.Deserialize(reader, typeof(KeyValuesGroup)) as KeyValuesGroup).ToPageConnectionGroup();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            // Value is assumed non-null, and derived types are rejected because their extra state
            // would be lost.
            if (value.GetType() != typeof(PageConnectionGroup))
                throw new ArgumentException($"{value.GetType().Name} is not a PageConnectionGroup");

            // Grab the group as a key-value group and leave the serializer to serialize it as it would any concrete.
            var keyValueGroup = new KeyValuesGroup((PageConnectionGroup)value);
            serializer.Serialize(writer, keyValueGroup);
        }

        /// <summary>
        /// A variant of the KeyValuesGroup in <see cref="GroupingConverter"/>.
        /// </summary>
        private class KeyValuesGroup
        {
            /// <summary>
            /// Parameterless constructor lets the serializer create the instance before filling its
            /// properties.
            /// </summary>
            public KeyValuesGroup()
            {
            }

            public KeyValuesGroup(PageConnectionGroup group)
            {
                Key = group.Key;
                DimensionName = group.DimensionName;
                SelectedMemberId = group.SelectedMemberId;
                SelectedMemberName = group.SelectedMemberName;
                Values = group.ToArray();
            }

            public long Key { get; set; }

            // Additional information of the group that has to be kept in the JSON.
            public virtual string DimensionName { get; set; }
            public virtual long SelectedMemberId { get; set; }
            public virtual string SelectedMemberName { get; set; }
            public IEnumerable<(long DimensionId, bool IsPlaceholder, int? OrdinalPosition, long? MemberId)> Values { get; set; }

            public object ToPageConnectionGroup()
            {
                return new PageConnectionGroup(Key, DimensionName, SelectedMemberId, SelectedMemberName, Values);
            }
        }
    }
}
