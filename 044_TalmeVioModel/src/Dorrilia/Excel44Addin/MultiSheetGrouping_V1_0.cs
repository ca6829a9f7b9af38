/*
 * Identifies one multi-sheet group by Guid and records whether it is synchronized.
 */
using Newtonsoft.Json;
using System;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    public class MultiSheetGrouping_V1_0
    {
        [JsonProperty]
        public Guid Id { get; set; }
        [JsonProperty]
        public bool IsSync { get; set; }
    }
}
