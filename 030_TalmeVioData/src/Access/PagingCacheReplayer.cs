/*
 * Replays a cached rowset to a handler one page at a time.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
    public class PagingCacheReplayer : RowsetCacheReplayer
    {
        public PagingCacheReplayer(RowsetReaderHandler handler, Rowset rowset)
            : base(handler, rowset)
        {
        }

        public PagingBase Paging { get; set; }

        protected override IEnumerable<object[]> SliceData(IEnumerable<object[]> data)
        {
            // Skips Paging.Position rows and takes PageSize rows; e.g. Position 20 and PageSize 10
            // replay rows 20 to 29. Paging and its PageSize must be set first.
            return data.Skip(Paging.Position).Take(Paging.PageSize.Value);
        }
    }
}
