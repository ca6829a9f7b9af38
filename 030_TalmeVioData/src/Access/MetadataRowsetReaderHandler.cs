/*
 * Reads only a rowset's column headers into Columns. Columns is recreated at each OnBeforeHeaders,
 * so it stays null until headers start.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.Access
{
    public class MetadataRowsetReaderHandler : RowsetReaderHandler
    {

        public List<RowsetColumn> Columns { get; private set; }

        public override bool ReadHeaders
        {
            get
            {
                return true;
            }
        }

        public override void OnBeforeHeaders()
        {
            Columns = new List<RowsetColumn>();
        }

        public override void OnHeader(RowsetColumn Column)
        {
            Columns.Add(Column);
        }

       
    }

}
