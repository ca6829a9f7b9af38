using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Controller.Writeback
{
    public class LordanorWritebackHandler : AnalysisServicesWritebackHandler
    {
        public LordanorWritebackHandler(DataEngine de, Workbook workbook) : base(de, workbook)
        {

        }

        /// <summary>
        /// Writability is decided by the connection's "UPDATEABLE" property rather than by the base
        /// handler's check.
        /// </summary>
        public override bool CheckCellIsWritable(Connection conn)
        {
            return _de.GetConnectionSupportsProp(conn, "UPDATEABLE");
        }

        public override bool CanUpdateOriginalValues(Connection conn)
        {
            //Lordanor write back does not support old/original values - need to return false
            return false;
        }
    }
}
