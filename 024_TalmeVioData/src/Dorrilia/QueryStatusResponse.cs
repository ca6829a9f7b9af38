/*
 * Models query status replies: REST-style fields carry result size, metrics, a status detail and
 * formats, while GraphQL-style fields carry an error count and a paged list of cell errors.
 * CellErrorReason keeps the service's reason as a loose dictionary and can write it back out as
 * JSON text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

   /// <summary>
   /// Core-side timing values, with the transaction phases in a nested object.
   /// </summary>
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

   internal class QuerySatatusDetail
   {
      public string statusType;
   }

   internal class QueryStatusResponse : ApiResponse
   {
      // REST APIs
      public int resultTotalSize;

      public QueryStatusMetrics metric;
      public QuerySatatusDetail detail;
      public string[] formats;

      // GraphQL APIs
      public int errorTotalSize;
      public ApiPagedResponse<CellError> cellErrors;
   }

   internal class CellError
   {
      public int code;
      public string type;
      /// <summary>
      /// Tuple and value stay untyped objects because their contents vary from cell to cell.
      /// </summary>
      public object[] tuple;
      public object value;
      public string message;
      public string failureReason;
      public CellErrorReason reason;
   }

   /// <summary>
   /// The structured reason the service gives for a failed cell, kept as sent.
   /// </summary>
   internal class CellErrorReason : Dictionary<string, object>
   {
      /// <summary>The reason as JSON, indented by the given number of spaces a level (0: one line).</summary>
      public string ToJsonString(int indentation)
      {
         // Invariant culture keeps the output independent of the machine's culture; an indentation
         // of 2 puts each nesting level two spaces deeper, while 0 selects Formatting.None.
         using (var text = new StringWriter(CultureInfo.InvariantCulture))
         using (var writer = new JsonTextWriter(text) { Formatting = indentation > 0 ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, Indentation = indentation })
         {
            // CreateDefault applies any JsonConvert.DefaultSettings, and the dictionary is written
            // as a JSON object.
            JsonSerializer.CreateDefault().Serialize(writer, this);
            return text.ToString();
         }
      }
   }
}
