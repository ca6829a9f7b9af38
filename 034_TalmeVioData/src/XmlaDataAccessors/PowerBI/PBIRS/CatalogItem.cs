using System;

namespace TalmeVio.Data.XmlaDataAccessors.PowerBI.PBIRS
{
    /// <summary>
    /// An item of the Power BI Report Server REST API (api/v2.0/CatalogItems), as JSON gives it.
    /// </summary>
    public class CatalogItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public CatalogItemType Type { get; set; }
        public bool Hidden { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
