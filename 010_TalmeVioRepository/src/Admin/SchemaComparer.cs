/*
 * Describes one table column as a JSON-serialisable record with a custom converter. Reading falls
 * back to default deserialisation, while writing emits a fixed set of properties and leaves
 * MaximumLength out when it is -1.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.SqlClient;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalmeVio.Repository.Admin
{
    public class ColumnAttr
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string DefaultConstraint { get; set; }
        public int Nullable { get; set; }
        public int Identity { get; set; }
        public long IdentityIncrement { get; set; }
        public long IdentitySeed { get; set; }
        public int InPrimaryKey { get; set; }
        /// <summary>
        /// Only affects default serialisation; when ColumnConverter handles the type, its Write
        /// decides which properties appear.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int MaximumLength { get; set; }
        public int NumericPrecision { get; set; }
        public int NumericScale { get; set; }
    }

    public class ColumnConverter : JsonConverter<ColumnAttr>
    {
        public override ColumnAttr Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Works on a copy of the options with every ColumnConverter removed, so the nested
            // Deserialize uses default handling instead of calling this method again without end.
            var readOptions = new JsonSerializerOptions(options);
            for (int i = readOptions.Converters.Count - 1; i >= 0; i--)
            {
                if (readOptions.Converters[i] is ColumnConverter)
                {
                    readOptions.Converters.RemoveAt(i);
                }
            }
            return JsonSerializer.Deserialize<ColumnAttr>(ref reader, readOptions);
        }

        public override void Write(Utf8JsonWriter writer, ColumnAttr value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString("SchemaName", value.SchemaName);
            writer.WriteString("TableName", value.TableName);
            writer.WriteString("ColumnName", value.ColumnName);
            writer.WriteString("DataType", value.DataType);
            writer.WriteString("DefaultConstraint", value.DefaultConstraint);
            writer.WriteNumber("Nullable", value.Nullable);
            writer.WriteNumber("Identity", value.Identity);
            writer.WriteNumber("IdentityIncrement", value.IdentityIncrement);
            writer.WriteNumber("IdentitySeed", value.IdentitySeed);
            writer.WriteNumber("InPrimaryKey", value.InPrimaryKey);
            writer.WriteNumber("NumericPrecision", value.NumericPrecision);

            // A length of -1 is left out entirely; any other value, including 0, is written.
            if (value.MaximumLength != -1) 
            {
                writer.WriteNumber("MaximumLength", value.MaximumLength);
            }


            writer.WriteNumber("NumericScale", value.NumericScale);

            writer.WriteEndObject();
        }
    } 
}
