/*
 * Lets Json.NET read members declared as IVariable<double> by deserializing them as the concrete
 * DoubleVariable type; writing hands the value straight back to the serializer.
 */
using System;
using Newtonsoft.Json;

namespace TalmeVio.Json
{
    public class DoubleVariableConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IVariable<double>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize(reader, typeof(DoubleVariable));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
