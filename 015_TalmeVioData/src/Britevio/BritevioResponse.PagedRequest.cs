/*
 * Request and response shapes for paged listings: the request carries the offset, page size and
 * optional sort key, and the response adds paging counters to Response.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Britevio
{
    internal class PagedRequest
    {
        public int offset = 0;

        public int limit;

        /// <summary>
        /// Left out of the JSON when null, so the default request sends no sortBy key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sortBy = null;

    }

    internal class PagedResponse : Response
    {
        /// <summary>
        /// The JSON name limit is routed through this private property into pageSize, so both names
        /// fill the same field.
        /// </summary>
        [JsonProperty("limit")]
        private int limit { get { return pageSize; } set { pageSize = value; } }
        public int pageSize;
        public int pageNumber;
        public int total;
        public int offset;
    }
}
