using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Takes schema details from a Rowset Reader
    /// Takes headers, but no data
    /// </summary>
    public class RowsetSchemaReader : RowsetReaderHandler
    {
        /// <summary>
        /// Rowset to get Schema from.
        /// </summary>
        public Rowset Rowset { get; set; }

        /// <summary>
        /// Takes headers
        /// </summary>
        public override bool ReadHeaders
        {
            get { return true; }
        }

        public override void OnBegin()
        {
            // A Rowset set by the caller is kept, and headers are appended to it.
            if (Rowset == null)
            {
                Rowset = new Rowset();
            }
        }

        public override void OnHeader(RowsetColumn Column)
        {
            // Column objects are stored as received, not cloned.
            Rowset.Columns.Add(Column);
        }
    }
}
