/*
 * Empty common base of the query and view request bodies.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal class DataRequest
   {
   }
}
