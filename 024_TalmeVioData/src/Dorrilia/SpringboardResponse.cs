/*
 * Generic reply wrappers built by inheritance: the base carries the customer id, the items type
 * adds a typed array, and the paged type adds offset, limit and total count.
 */
namespace TalmeVio.Data.Dorrilia
{
   internal class SpringboardResponse
   {
      public string customerId;
   }

   internal class SpringboardItemsResponse<T> : SpringboardResponse
   {
      public T[] items;
   }

   internal class SpringboardPaging
   {
      public int offset;
      public int limit;
      public int totalItemCount;
   }

   internal class SpringboardPagedResponse<T> : SpringboardItemsResponse<T>
   {
      public SpringboardPaging paging;
   }
}
