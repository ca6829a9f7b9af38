/*
 * Json.NET settings for these records: they add converters for page connection groups, groupings
 * and tuples, and write the JSON indented.
 */
using Newtonsoft.Json;
using TalmeVio.Model.Dorrilia.Excel44Addin.Persistence;
using static TalmeVio.Model.Dorrilia.Excel44Addin.Persistence.GroupingConverter;
using static TalmeVio.Model.Dorrilia.Excel44Addin.Persistence.TupleConverter;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    internal class JsonSettings_V1_0 : JsonSerializerSettings
    {
        /// <summary>
        /// The base constructor runs first, so the default settings are in place before the
        /// converters are added.
        /// </summary>
        public JsonSettings_V1_0() : base()
        {
            Converters.Add(new PageConnectionGroupConverter());
            Converters.Add(new GroupingConverter());
            Converters.Add(new TupleConverter());
            Formatting = Formatting.Indented;
        }
    }
}
