/*
 * Turns an unknown "variable" element into a typed variable object. The element's type attribute
 * is looked up in a fixed table of factories, and the new object reads itself with its own
 * ReadXml. ReadCustomXml is the entry point for deserialising code; it calls TryReadCustomXml and
 * skips any element that is not handled, so reading can continue past it. The table is static and
 * read-only after type initialisation, so every call shares it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace TalmeVio.Xml.Serialization
{
    /// <summary>
    /// The unknown-element reader for objects that need no workbook: a "variable" element becomes the
    /// plain variable its type attribute names. Hook it up with
    /// <c>new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml)</c>.
    /// </summary>
    public static class DefaultUnknownElementReader
    {
        /// <summary>
        /// Maps a type attribute to the factory for its variable. Lookup uses the default string
        /// comparer, so it is exact and case-sensitive: "Int32" matches, but "int32" or
        /// "System.Int32" do not. Nullable types and array types have their own keys.
        /// </summary>
        private static readonly Dictionary<string, Func<IXmlSerializable>> _variables = new Dictionary<string, Func<IXmlSerializable>>
        {
            { "Int32", () => new IntVariable() },
            { "Double", () => new DoubleVariable() },
            { "Boolean", () => new BoolVariable() },
            { "String", () => new StringVariable() },
            { "DateTime", () => new DateTimeVariable() },
            { "Int32?", () => new IntNullVariable() },
            { "Double?", () => new DoubleNullVariable() },
            { "Boolean?", () => new BoolNullVariable() },
            { "DateTime?", () => new DateTimeNullVariable() },
            { "Int32[]", () => new IntArrayVariable() },
            { "Int32?[]", () => new IntNullArrayVariable() },
            { "Double[]", () => new DoubleArrayVariable() },
            { "Double?[]", () => new DoubleNullArrayVariable() },
            { "Boolean[]", () => new BoolArrayVariable() },
            { "Boolean?[]", () => new BoolNullArrayVariable() },
            { "String[]", () => new StringArrayVariable() },
            { "DateTime[]", () => new DateTimeArrayVariable() },
            { "DateTime?[]", () => new DateTimeNullArrayVariable() },
            { "String[,]", () => new StringVariableArray2D() },
            { "Object[,]", () => new ObjectVariableArray2D() },
            { "Object", () => new ObjectVariable() },
            { "ComparisonOperator", () => new ComparisonOperatorVariable() },
            { "CaseSensitivities", () => new CaseSensitivityVariable() },
            { "SearchStringType", () => new SearchStringTypeVariable() },
            { "SortingDirection", () => new SortingDirectionVariable() },
        };

        public static object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            // An element that is not handled is skipped whole, so the reader ends up past it and
            // the caller gets null back.
            if (!TryReadCustomXml(sender, reader, out object ret))
                reader.Skip();
            return ret;
        }

        /// <summary>
        /// Reads the element when it is a variable of a known type; otherwise leaves the reader where
        /// it is and returns false.
        /// </summary>
        public static bool TryReadCustomXml(ISerialisableObject sender, XmlReader reader, out object obj)
        {
            obj = null;
            // A missing type attribute is looked up as an empty string, which no entry has, so
            // that element is also not handled.
            if (reader.Name != "variable" || !_variables.TryGetValue(reader.GetAttribute("type") ?? string.Empty, out var create))
                return false;

            // Each call makes a fresh instance, so no two results share state.
            var variable = create();
            // The variable reads its own content from the current element, so how far the reader
            // moves is up to that type's ReadXml.
            variable.ReadXml(reader);
            obj = variable;
            return true;
        }
    }
}
