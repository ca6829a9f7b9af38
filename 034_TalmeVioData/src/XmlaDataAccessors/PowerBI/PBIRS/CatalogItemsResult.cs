/*
 * Receives the JSON reply of a catalog items request; value holds the returned items.
 */
namespace TalmeVio.Data.XmlaDataAccessors.PowerBI.PBIRS
{
    public class CatalogItemsResult
    {
        public CatalogItem[] value;
    }
}
