/*
 * JSON bodies for data requests: a query gives, per axis, dimension ids with either member lists
 * per dimension or explicit tuples, while a view request only names the view and axis versions.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal class QueryAxis
   {
      public string[] dimensions;

      /// <summary>
      /// Omitted when null, so each axis sends members or tuples, whichever was filled.
      /// </summary>
      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public string[][] members;

      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public string[][] tuples;

      [JsonIgnore]
      public bool hasValuesDimension;
   }

   internal class QueryDataRequest : DataRequest
   {
      /// <summary>
      /// Not serialized; it holds the axes in position order with the page axis first, while axes
      /// holds what is sent.
      /// </summary>
      [JsonIgnore]
      public QueryAxis[] axesByAxisPosition;

      public QueryAxis[] axes;
   }

   internal class ViewDataRequest : DataRequest
   {
      // Version parameters are not exactly required, but including them greatly speeds up the request
      public string viewVersion;
      public string pageAxisVersion;
      public string columnAxisVersion;
      public string rowAxisVersion;
   }
}
