using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal class QueryStatusMetricsRequest
   {
      public long created;
      public long sent;
      public long returned;
      public long received;
      public long serialized;
      public long deserialized;
      public long elapsed;
   }

   internal class QueryStatusMetricsCore
   {
      public long received;
      public long returned;
      public long started;
      public long finished;
      public long deserialized;
      public long serialized;
      public long elapsed;
      public QueryStatusMetricsCoreTransaction transaction;
   }

   internal class QueryStatusMetricsCoreTransaction
   {
      public long created;
      public long queued;
      public long commenced;
      public long prepared;
      public long completed;
   }

   /// <summary>
   /// Serialized name of the status detail; its field is named statusType.
   /// </summary>
   internal class QuerySatatusDetail
   {
      public string statusType;
   }

   /// <summary>
   /// One shape serves both REST and GraphQL status replies, so fields from the other API stay at
   /// their defaults.
   /// </summary>
   internal class QueryStatusResponse : ApiResponse
   {
      // REST APIs
      public int resultTotalSize;

      public QueryStatusMetrics metric;
      public QuerySatatusDetail detail;
      public string[] formats;

      // GraphQL APIs
      public int errorTotalSize;
      /// <summary>
      /// Paged list of the cells that failed, each with its error code and the tuple it belongs to.
      /// </summary>
      public ApiPagedResponse<CellError> cellErrors;
   }

   internal class CellError
   {
      public int code;
      public string type;
      /// <summary>
      /// Tuple elements are left untyped because the reply can mix ids and names.
      /// </summary>
      public object[] tuple;
      public object value;
   }
}
