/*
 * Contract for Spark metadata loaders: InitProvider supplies access, connection and cache before
 * FillItem loads an item's children.
 */
using System;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.Sql.Spark
{
    public interface ISparkMetadataFetcher : IDisposable
    {
        void InitProvider(IRelationalAccessor accessor, RelationalConnection connection, IMetadataStructureCache cache);
        void FillItem(MetadataItem item, MetadataType loadTypes);
    }
}
