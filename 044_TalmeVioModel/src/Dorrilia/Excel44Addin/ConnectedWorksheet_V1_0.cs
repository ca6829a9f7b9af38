/*
 * Pairs one worksheet's list of connection records with its sheet metadata.
 */
using System.Collections.Generic;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    public class ConnectedWorksheet_V1_0
    {
        public IEnumerable<DorriliaConnectionData_V1_0> DorriliaConnectionData { get; set; }
        public SheetMetadata_V1_0 Metadata { get; set; }
    }
}
