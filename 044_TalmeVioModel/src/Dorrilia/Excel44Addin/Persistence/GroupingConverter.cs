using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Persistence
{
    /// <summary>
    /// Provides JSON.NET serialization and deserialization for instances of <see cref="IGrouping{TKey, TValue}"/> i.e. the results of a LINQ GroupBy query.
    /// </summary>
    /// <remarks>
    /// Sourced from https://stackoverflow.com/questions/32760068/json-net-how-to-serialize-an-igrouping-using-system-linq.
    /// Will convert from the grouping to a KeyValuesGroup to which the serializer can defer.
    /// </remarks>
    public class GroupingConverter : JsonConverter
    {
        public override bool CanRead { get { return true; } }

        public override bool CanWrite { get { return true; } }

        public override bool CanConvert(Type objectType)
        {
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            Type groupingType;
            return TryGetIGrouping(objectType, out groupingType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            Type groupingType;
            if (!TryGetIGrouping(objectType, out groupingType))
                throw new ArgumentException($"{objectType.Name} is not an {typeof(IGrouping<,>).Name}");
            // Builds the concrete group type from the grouping's own key and element arguments,
            // e.g. IGrouping<long, string> becomes KeyValuesGroup<long, string>.
            var keyValueGroupType = typeof(KeyValuesGroup<,>).MakeGenericType(groupingType.GetGenericArguments());
            // Throws if the JSON is null, since the cast result would then be null.
            return (serializer.Deserialize(reader, keyValueGroupType) as KeyValuesGroup).ToIGrouping();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            Type groupingType;
            // Value is assumed non-null; a null value throws here before any output is written.
            if (!TryGetIGrouping(value.GetType(), out groupingType))
                throw new ArgumentException($"{value.GetType().Name} is not an {typeof(IGrouping<,>).Name}");
            var keyValueGroup = Activator.CreateInstance(typeof(KeyValuesGroup<,>).MakeGenericType(groupingType.GetGenericArguments())) as KeyValuesGroup;
            keyValueGroup.PopulateFromIGrouping(value);
            serializer.Serialize(writer, keyValueGroup);
        }

        /// <summary>
        /// Ensure the object is an IGrouping i.e. either implements it or is an IGrouping.
        /// </summary>
        private bool TryGetIGrouping(Type fromType, out Type groupingType)
        {
            // An IGrouping interface type does not list itself among its interfaces, so it has to
            // be matched directly.
            if (fromType.IsInterface && fromType.IsGenericType && fromType.GetGenericTypeDefinition() == typeof(IGrouping<,>))
            {
                groupingType = fromType;
                return true;
            }

            // SingleOrDefault throws if a type implements IGrouping for more than one pair of type
            // arguments, and gives null when it implements none.
            var grouping = fromType.FindInterfaces((type, _) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IGrouping<,>), null);
            groupingType = grouping.SingleOrDefault();
            return groupingType != null;
        }

        /// <summary>
        /// Provides a concrete non-generic type for methods that need it.
        /// </summary>
        private abstract class KeyValuesGroup
        {
            /// <summary>
            /// Convert from the KVP group to an IGrouping.
            /// </summary>
            public abstract object ToIGrouping();

            /// <summary>
            /// Convert from an IGrouping to a KVP group
            /// </summary>
            public abstract void PopulateFromIGrouping(object grouping);
        }

        /// <summary>
        /// Represents an IGrouping in a format that can be serialized/deserialized without custom converters.
        /// </summary>
        private class KeyValuesGroup<TKey, TElement> : KeyValuesGroup
        {
            public TKey Key { get; set; }
            public IEnumerable<TElement> Values { get; set; }

            public override object ToIGrouping()
            {
                return new Grouping<TKey, TElement>(Key, Values);
            }

            public override void PopulateFromIGrouping(object grouping)
            {
                Key = ((IGrouping<TKey, TElement>)grouping).Key;
                // Materialised into an array so the written values are a stable snapshot rather
                // than a deferred query.
                Values = ((IGrouping<TKey, TElement>)grouping).ToArray();
            }
        }
    }
}
