/*
 * Member sort orders; Ascending is zero, so an unset value means Ascending.
 */
namespace TalmeVio.Data.TabularDefinition
{
  public enum MemberSortOrders
  {
    Ascending,
    Descending,
    Selected,
    Unsorted
  }
}
