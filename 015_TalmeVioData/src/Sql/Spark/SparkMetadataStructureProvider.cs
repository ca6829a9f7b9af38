/*
 * Connects a metadata fetcher to ActiveQueryBuilder's structure provider. InitProvider passes the
 * accessor, connection and the inherited _metaCache to the fetcher. Fill only subscribes to the
 * container's load event. Each load request then goes to the fetcher, with errors logged instead
 * of propagated.
 */
using ActiveQueryBuilder.Core;
using Serilog;
using System;
using System.Collections.Concurrent;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Sql.Spark
{
    public class SparkMetadataStructureProvider : MetadataStructureProvider, IDisposable
    {
        ISparkMetadataFetcher _fetcher;

        public SparkMetadataStructureProvider(ISparkMetadataFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public override void InitProvider(IRelationalAccessor accessor, RelationalConnection connection)
        {
            _fetcher.InitProvider(accessor, connection, _metaCache);
            base.InitProvider(accessor, connection);
        }

        public override void Fill(BaseMetadataProvider metadata, MetadataStructure structure, MetadataContainer container)
        {
            // Nothing is loaded here; each call adds one more subscription, and items are filled
            // on demand when the container raises the event.
            container.ItemMetadataLoading += Container_ItemMetadataLoading;
        }

        private void Container_ItemMetadataLoading(object sender, MetadataItem item, MetadataType loadTypes)
        {
            try
            {
                _fetcher.FillItem(item, loadTypes);
            }
            catch (Exception ex)
            {
                // The exception is logged instead of rethrown, so a failed load leaves the item
                // with whatever children were added before the failure.
                _logger.Error(ex, "Error loading metadata for {name} of type {type}", item.Name, item.Type);
            }
        }

        public void Dispose()
        {
            // Disposing the provider disposes the fetcher, which closes any connection the fetcher
            // holds.
            _fetcher.Dispose();
        }
    }
}
