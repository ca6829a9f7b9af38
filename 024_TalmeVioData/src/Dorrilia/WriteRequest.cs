/*
 * Writeback payload parts: a line item id with its value and the dimension items that locate it,
 * plus a mutation made of raw dimension and change arrays.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal class WriteDimension
   {
      /// <summary>
      /// Omitted when null, so a dimension can be named by id, by name, or both.
      /// </summary>
      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public string dimensionId;

      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public string dimensionName;

      public string itemId;
   }

   internal class WritebackItem
   {
      public string lineItemId;
      public WriteDimension[] dimensions;
      public object value;
   }

   internal class Mutation
   {
      public object[] dimensions;
      public object[][][] changes;
   }
}
