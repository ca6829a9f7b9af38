using System;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// A drillthrough on one cell of a cellset the server still holds: the server's id for the
    /// cellset (Report.ServerResourceID) and the ordinal of the selected cell.
    /// </summary>
    [Serializable]
    public class CellsetDrillthroughInstruction : CustomInstruction
    {
        public CellsetDrillthroughInstruction(string serverResourceID, int cellOrdinal)
        {
            ServerResourceID = serverResourceID;
            CellOrdinal = cellOrdinal;
        }

        public string ServerResourceID { get; }

        public int CellOrdinal { get; }
    }
}
