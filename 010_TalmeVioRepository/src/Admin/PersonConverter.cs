/*
 * Converts ColumnAttr objects to and from JSON. Reading passes the reader to
 * JsonSerializer.Deserialize with the same options. Writing emits a fixed set of named properties
 * in a set order, and leaves out MaximumLength in one case.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalmeVio.Repository.Admin
{
    public class PersonConverter : JsonConverter<ColumnAttr>
    {
        public override ColumnAttr Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<ColumnAttr>(ref reader, options);
        }
        public override void Write(
           Utf8JsonWriter writer,
           ColumnAttr value,
           JsonSerializerOptions options)
        {
            // The property names are literal strings, so a naming policy in options does not
            // rename them.
            writer.WriteStartObject();
            writer.WriteString("TableName", value.TableName);
            writer.WriteString("ColumnName", value.ColumnName);
            writer.WriteString("DataType", value.DataType);
            writer.WriteString("DefaultConstraint", value.DefaultConstraint);
            writer.WriteNumber("Nullable", value.Nullable);
            writer.WriteNumber("Identity", value.Identity);
            writer.WriteNumber("IdentityIncrement", value.IdentityIncrement);
            writer.WriteNumber("IdentitySeed", value.IdentitySeed);
            writer.WriteNumber("NumericPrecision", value.NumericPrecision);
            // For example, a value of 255 is written as "MaximumLength": 255, while -1 writes no
            // MaximumLength key at all.
            if (value.MaximumLength != -1)
            {
                writer.WriteNumber("MaximumLength", value.MaximumLength);
            }
            writer.WriteNumber("NumericScale", value.NumericScale);
            writer.WriteEndObject();

        }
    }
}
