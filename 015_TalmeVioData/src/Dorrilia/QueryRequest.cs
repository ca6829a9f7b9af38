/*
 * Query request holding two axis arrays, only the second of which Newtonsoft.Json serializes.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
    internal class Request
    {
    }

    internal class QueryRequest : Request
    {
        [JsonIgnore]
        public QueryAxis[] axesByAxisPosition;

        public QueryAxis[] axes;
    }
}
