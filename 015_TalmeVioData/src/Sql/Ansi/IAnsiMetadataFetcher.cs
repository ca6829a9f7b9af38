/*
 * Declares a disposable fetcher that is given an accessor, connection and metadata cache, and
 * fills a MetadataItem for the requested metadata types.
 */
using System;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.Sql.Ansi
{
    public interface IAnsiMetadataFetcher : IDisposable
    {
		void InitProvider( IRelationalAccessor accessor, RelationalConnection connection, IMetadataStructureCache cache );
		void FillItem( MetadataItem item, MetadataType loadTypes );
	}
}
