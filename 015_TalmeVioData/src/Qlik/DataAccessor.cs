using Newtonsoft.Json;

namespace TalmeVio.Data.Qlik
{
    /// <summary>
    /// The JSON form in which the Qlik report definitions (QlikAxisFunction, QlikDimensionFunction) keep their
    /// hypercube definitions in the report XML. Only these helpers stand here: the Qlik engine client that would
    /// execute such definitions is in no part, so no Qlik accessor is built or registered (see TalmeVio.csproj).
    /// </summary>
    public static class DataAccessor
    {
        public static string GetJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
