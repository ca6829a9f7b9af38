using System;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Logging;

namespace TalmeVio.Data.Sql.Ansi
{
    /// <summary>
    /// Cross-Platform !!!
    /// MetadataStructureProvider for ANSI style access to metadata using separate dataReaders.
    /// Designed to allow use of MetadataCaching, either to provide asynchronous metadata access or a basic version of Microsoft's Change-tracking if needed
    /// </summary>
    public class AnsiMetadataStructureProvider : MetadataStructureProvider, IDisposable
    {
        private IAnsiMetadataFetcher _fetcher;

        /// <summary>
        /// Constructor for creating standard *ANSI* (AKA cross platform) metadata provider from metadata fetcher
        /// </summary>
        /// <param name="fetcher">Platform specific AnsiBaseMetadataFetcher metadata fetcher class</param>
        public AnsiMetadataStructureProvider(IAnsiMetadataFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        /// <summary>
        /// init the provider and thence, the fetcher
        /// </summary>
        /// <param name="accessor">Data accessor to use</param>
        /// <param name="connection">Connection details</param>
        public override void InitProvider(IRelationalAccessor accessor, RelationalConnection connection)
        {
            // The fetcher is given the accessor, connection and cache before the base class
            // initialises, so it is ready before any loading can start.
            _fetcher.InitProvider(accessor, connection, _metaCache);
           
            base.InitProvider(accessor, connection);
        }

        /// <summary>
        /// Fill the container -- overridden to hook in our events
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="structure"></param>
        /// <param name="container"></param>
        public override void Fill(BaseMetadataProvider metadata, MetadataStructure structure, MetadataContainer container)
        {
            // Nothing is loaded up front; items are filled only when the container raises its
            // loading event, which is what makes the loading granular.
            container.ItemMetadataLoading += Container_ItemMetadataLoading;
        }

        // For each item in the filter list, call into the overridden handler in the client.
        private void Container_ItemMetadataLoading(object sender, MetadataItem item, MetadataType loadTypes)
        {
            try
            {
                // Exceptions are caught and logged so that one failing item does not break
                // metadata loading for the rest of the tree.
                _fetcher.FillItem(item, loadTypes);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Error loading metadata for {name} of type {type}", item.Name, item.Type);
            }
        }

        public void Dispose()
        {
            // Disposing the provider disposes the fetcher it was given, which closes the fetcher's
            // shared connection.
            _fetcher.Dispose();
        }
    }
}
