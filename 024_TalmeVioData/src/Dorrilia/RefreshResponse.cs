/*
 * Response listing stale items, each identified by id, name, version and resource type.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal class StaleItem
   {
      public string id;
      public string name;
      public string version;
      public string resourceType;
   }

   internal class RefreshResponse : ApiResponse
   {
      public StaleItem[] stales;
   }
}
