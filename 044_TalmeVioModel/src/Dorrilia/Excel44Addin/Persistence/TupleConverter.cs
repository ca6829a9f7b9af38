/*
 * Serializes a Tuple or ValueTuple as a single JSON string when every one of its type arguments
 * has a registered parser. Items are joined with '|', and a '|' inside a string item is escaped as
 * '\|'. WriteJson reads the items through a cached TupleHelper's compiled getters and turns each
 * into text with the parser for its type. ReadJson splits the string at unescaped separators,
 * parses each piece with the matching parser, fills missing trailing items with defaults and
 * builds the tuple through the helper's compiled constructor. Helpers are cached per tuple type
 * and parsers per item type, in static concurrent dictionaries that every instance shares.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Persistence
{
    /// <summary>
    /// Allows JSON.NET to work out how to serialize/deserialize value tuples and their underlying types.
    /// </summary>
    /// <remarks>
    /// https://github.com/JamesNK/Newtonsoft.Json/pull/1722
    /// </remarks>
    /// <seealso cref="Newtonsoft.Json.JsonConverter" />
    public class TupleConverter : JsonConverter
    {
        /// <summary>
        /// WriteJson joins item texts with this constant. The split step in ReadJson tests for '|'
        /// and '\\' as character literals of its own, so changing these constants alone does not
        /// change how text is split.
        /// </summary>
        private const char Separator = '|';
        private const char Escape = '\\';

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }

        /// <summary>
        /// Filled lazily on the first read or write of each tuple type and then reused, so
        /// reflection and expression compilation happen once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, TupleHelper> TupleHelpers = new ConcurrentDictionary<Type, TupleHelper>();
        /// <summary>
        /// Filled only by the static constructor. CanConvert accepts a tuple only if every type
        /// argument is a key here, so the Parsers[type] lookups in ReadJson and WriteJson find an
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, SymetricParser> Parsers = new ConcurrentDictionary<Type, SymetricParser>();

        static TupleConverter()
        {
            Parsers.TryAdd(typeof(byte), new StandardParser<byte>());
            Parsers.TryAdd(typeof(char), new StandardParser<char>());
            Parsers.TryAdd(typeof(short), new StandardParser<short>());
            Parsers.TryAdd(typeof(int), new StandardParser<int>());
            Parsers.TryAdd(typeof(long), new StandardParser<long>());
            Parsers.TryAdd(typeof(float), new StandardParser<float>());
            Parsers.TryAdd(typeof(double), new StandardParser<double>());
            Parsers.TryAdd(typeof(decimal), new StandardParser<decimal>());
            Parsers.TryAdd(typeof(ushort), new StandardParser<ushort>());
            Parsers.TryAdd(typeof(uint), new StandardParser<uint>());
            Parsers.TryAdd(typeof(ulong), new StandardParser<ulong>());
            Parsers.TryAdd(typeof(Guid), new StandardParser<Guid>());
            Parsers.TryAdd(typeof(DateTime), new StandardParser<DateTime>());
            Parsers.TryAdd(typeof(TimeSpan), new StandardParser<TimeSpan>());
            // Booleans are written as a single letter, T or F.
            Parsers.TryAdd(typeof(bool), new TFBooleanParser());
            // Strings get their own parser so that a '|' inside them is escaped and does not split
            // the item on read.
            Parsers.TryAdd(typeof(string), new EscapedStringParser());
            // int? and long? are the only nullable item types registered; any other nullable type
            // argument makes CanConvert return false.
            Parsers.TryAdd(typeof(int?), new NullableParser<int>());
            Parsers.TryAdd(typeof(long?), new NullableParser<long>());
        }

        /// <summary>
        /// The interface is matched by name, so any generic type that implements an interface
        /// called ITuple passes that test. A tuple with eight or more items carries a nested tuple
        /// as its last type argument, which has no parser, so such types are rejected.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));

            if (!objectType.IsGenericType)
            {
                return false;
            }

            var interfaces = objectType.GetInterfaces()
                 .Select(x => x.Name);

            if (!interfaces.Contains("ITuple"))
                return false;

            return objectType.GetGenericArguments().All(x => Parsers.Keys.Contains(x));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            if (!CanConvert(objectType))
                throw new ArgumentException($"{objectType.Name} is not a {typeof(Tuple).Name} or {typeof(ValueTuple).Name}");

            // If two threads race here, both may build a helper; TryAdd keeps the first one, and
            // the indexer below returns whichever helper is stored.
            if (!TupleHelpers.ContainsKey(objectType))
                TupleHelpers.TryAdd(objectType, new TupleHelper(objectType));

            var tupleHelper = TupleHelpers[objectType];

            // The whole tuple is stored as one JSON string: (5, "a|b", true) as (int, string,
            // bool) is the string 5|a\|b|T.
            var tupleValue = serializer.Deserialize<string>(reader);
            // Finds separator positions by pairing each character with the one before it. A '|'
            // counts only when it is not preceded by '\', and a '|' at position 0 is never a
            // separator. Adding -1 at the front and the length at the end turns the positions into
            // cut points: for 5|a\|b|T the breaks are at 1 and 6, giving [-1, 1, 6, 8].
            var tupleValueSeparatorIndexes = tupleValue.Skip(1).Zip(tupleValue, (@char, previousChar) => @char == '|' && previousChar != '\\')
                .Select((isBreakPoint, index) => new { IsBreakPoint = isBreakPoint, Index = index + 1 })
                .Where(x => x.IsBreakPoint)
                .Select(x => x.Index)
                .Prepend(-1)
                .Append(tupleValue.Length)
                .ToArray();

            // Takes the text between each pair of neighbouring cut points and parses it with the
            // parser for the type argument at the same position. With [-1, 1, 6, 8] the pieces are
            // 5, a\|b and T, and the string parser turns a\|b back into a|b. Zip stops at the
            // shorter list, so pieces beyond the number of type arguments are dropped, and an
            // empty string still yields one empty piece.
            object[] tupleValues = tupleValueSeparatorIndexes.Skip(1)
                .Zip(tupleValueSeparatorIndexes, (current, previous) => tupleValue.Substring(previous + 1, current - previous - 1))
                .Zip(objectType.GetGenericArguments(), (value, type) => Parsers[type].Deserialise(value))
                .ToArray();

            // Fill in default values for any trailing items that were not present.
            var arguments = objectType.GetGenericArguments();

            // There are fewer pieces than type arguments when the stored string holds fewer items;
            // reading 7 as (long, bool), for example, leaves the bool missing.
            if (objectType.GetGenericArguments().Length != tupleValues.Length)
            {
                // Reference-type arguments get null and value types a default instance, so 7
                // becomes (7, false). Activator.CreateInstance of a nullable type such as int?
                // returns null.
                var defaultInstances = Enumerable.Range(tupleValues.Length, arguments.Length - tupleValues.Length)
                    .Select(i => {
                        if (!arguments[i].IsValueType)
                            return null;
                        return Activator.CreateInstance(arguments[i]);
                    })
                    .ToArray();

                tupleValues = tupleValues.Concat(defaultInstances).ToArray();
            }

            // The padding matters here: the compiled constructor casts each element to its type
            // argument, and a null cast to a non-nullable value type would throw.
            var result = tupleHelper.Construct(tupleValues);

            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));

            var valueType = value.GetType();
            if (!CanConvert(value.GetType()))
                throw new ArgumentException($"{value.GetType().Name} is not a {typeof(Tuple).Name}");

            if (!TupleHelpers.ContainsKey(valueType))
                TupleHelpers.TryAdd(valueType, new TupleHelper(valueType));

            // Pairs each compiled getter with its type argument by position, so item N is read by
            // getter N and converted with the parser for argument N.
            var getterTypes = TupleHelpers[valueType].Getters.Zip(valueType.GetGenericArguments(), (getter, type) => new { Getter = getter, Type = type });
            var itemValues = getterTypes.Select(x => Parsers[x.Type].Serialise(x.Getter(value)));

            // Items are joined without further escaping; only the string parser escapes '|'. The
            // joined text is written as a single JSON string value.
            serializer.Serialize(writer, String.Join(Separator.ToString(), itemValues));
        }

        /// <summary>
        /// Compiles, once per tuple type, a constructor delegate that takes an object[] and one
        /// getter delegate per item, so later reads and writes avoid reflection on each call.
        /// </summary>
        private class TupleHelper
        {
            private const string TuplePropertyFormat = "Item{0}";

            public TupleHelper(Type tupleType)
            {
                var argumentTypes = tupleType.GetGenericArguments();

                // Looks up the constructor whose parameters are exactly the type arguments, in
                // order.
                var tupleConstructor = tupleType.GetConstructor(argumentTypes);

                var arrayParam = Expression.Parameter(typeof(object[]));
                // For each position i, builds the expression (argType)array[i] that is passed to
                // the constructor.
                var arrayExpressions = argumentTypes.Select((argType, index) =>
                    {
                        return Expression.Convert(Expression.ArrayAccess(arrayParam, Expression.Constant(index)), argType);
                    });
                var newExpression = Expression.New(tupleConstructor, arrayExpressions);
                // Boxes the new tuple to object so one delegate type fits every tuple type, value
                // tuples included.
                var lambda = Expression.Lambda<Func<object[], object>>(Expression.Convert(newExpression, typeof(object)), arrayParam);
                Construct = lambda.Compile();

                // Handle getter.
                var instance = Expression.Parameter(typeof(object));
                var tupleInstance = Expression.Convert(instance, tupleType);

                // ValueTuples values are fields not properties.
                MemberExpression[] memberExpressions;
                // Types whose interfaces include one named ITupleInternal have their items read
                // through the ItemN properties; all other types are read through public fields of
                // the same names.
                if (tupleType.GetInterfaces().Select(x => x.Name).Contains("ITupleInternal"))
                {
                    memberExpressions = argumentTypes.Select((_, index) =>
                    {
                        var prop = tupleType.GetProperty(string.Format(TuplePropertyFormat, index + 1));
                        return Expression.Property(tupleInstance, prop);
                    }).ToArray();
                }
                else
                {
                    memberExpressions = argumentTypes.Select((_, index) =>
                    {
                        var prop = tupleType.GetField(string.Format(TuplePropertyFormat, index + 1));
                        return Expression.Field(tupleInstance, prop);
                    }).ToArray();
                }

                // need to cast the property value since Func returns object
                var convertedExpressions = memberExpressions
                    .Select(x => Expression.Convert(x, typeof(object)))
                    .ToArray();

                // Each getter takes the tuple as an object, casts it to the tuple type, reads one
                // member and boxes the result.
                var castProperties = convertedExpressions
                    .Select(prop =>
                    {
                        var lambda2 = Expression.Lambda<Func<object, object>>(prop, instance);
                        return lambda2;
                    })
                    .ToArray();

                Getters = castProperties
                    .Select(x => x.Compile())
                    .ToArray();
            }

            public Func<object[], object> Construct { get; }
            public Func<object, object>[] Getters { get; }
        }

        /// <summary>
        /// Converts one tuple item between its value and its text, using Serialise on write and
        /// Deserialise on read.
        /// </summary>
        private abstract class SymetricParser
        {
            public abstract Type OfType { get; }

            public abstract object Deserialise(string value);
            public abstract string Serialise(object value);
        }

        private class StandardParser<T> : SymetricParser
        {
            private TypeConverter typeConverter;
            public StandardParser()
            {
                // The TypeConverter for T is fetched once, when the parser is created, and reused
                // for every item.
                typeConverter = TypeDescriptor.GetConverter(typeof(T));
            }

            public override Type OfType => typeof(T);

            public override string Serialise(object value)
            {
                return typeConverter.ConvertTo(value, typeof(string)) as string;
            }

            public override object Deserialise(string value)
            {
                return typeConverter.ConvertFrom(value);
            }
        }

        private class TFBooleanParser : SymetricParser
        {
            public override Type OfType => typeof(bool);

            public override string Serialise(object value)
            {
                if ((bool)value == false)
                    return "F";
                return "T";
            }

            /// <summary>
            /// Only the exact text T reads as true; F, an empty piece or any other text reads as
            /// false.
            /// </summary>
            public override object Deserialise(string value)
            {
                return value == "T";
            }
        }

        private class EscapedStringParser : SymetricParser
        {
            private static readonly string Separator = TupleConverter.Separator.ToString();
            /// <summary>
            /// The escaped form is the escape character followed by the separator, that is \|.
            /// </summary>
            private static readonly string Escaped = "" + TupleConverter.Escape + TupleConverter.Separator;

            public override Type OfType => typeof(string);

            public override string Serialise(object value)
            {
                // Escapes each '|' so that ReadJson's split skips it; a|b is written as a\|b.
                return ((string)value).Replace(Separator, Escaped);
            }

            public override object Deserialise(string value)
            {
                return value.Replace(Escaped, Separator);
            }
        }

        private class NullableParser<T> : SymetricParser where T:struct
        {
            public override Type OfType => typeof(T?);

            public override object Deserialise(string value)
            {
                // An empty piece stands for null, matching Serialise, which writes null as an
                // empty string; a null int? therefore becomes an empty item between separators.
                if (string.IsNullOrEmpty(value))
                    return null;

                return JsonConvert.DeserializeObject(value, typeof(T));
            }

            public override string Serialise(object value)
            {
                if(value == null)
                    return string.Empty;

                // A non-null value is written as its JSON text (42 becomes 42), and Deserialise
                // reads it back with JsonConvert as a boxed T.
                return JsonConvert.SerializeObject((T)value);
            }
        }
    }
}
