using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.Sql
{
    /// <summary>
    /// Base of the providers that lay out the query builder's metadata tree for a relational
    /// connection: InitProvider binds it to the accessor and connection, Fill adds the items.
    /// </summary>
    public abstract class MetadataStructureProvider
    {
        protected readonly ITalmeVioLogger _logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();

        /// <summary>The add-in's shared cache when it registers one, else one of this provider's own.</summary>
        protected readonly IMetadataStructureCache _metaCache =
            ServiceProvider.Current.TryGetInstance<IMetadataStructureCache>(out var cache) ? cache : new MetadataStructureCache();

        protected IRelationalAccessor Accessor { get; private set; }

        protected RelationalConnection Connection { get; private set; }

        public virtual void InitProvider(IRelationalAccessor accessor, RelationalConnection connection)
        {
            Accessor = accessor;
            Connection = connection;
        }

        public abstract void Fill(BaseMetadataProvider metadata, MetadataStructure structure, MetadataContainer container);
    }
}
