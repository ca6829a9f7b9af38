using Newtonsoft.Json;
using System;


namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    [Serializable]
    public class WorkbookSettings_V1_0
    {
        /// <summary>
        /// All options default to off, so settings missing from saved JSON read as disabled.
        /// </summary>
        [JsonProperty]
        public bool PreserveExcelFormulas { get; set; } = false;
        [JsonProperty]
        public bool PreserveExcelFormatting { get; set; } = false;
        /// <summary>
        /// applies Dorrilia blue for cells with no values and Dorrilia Darkish cells that a user
        /// has defined, or are System Text instead of user text.
        /// </summary>
        [JsonProperty]
        public bool ApplyDorriliaStyling { get; set; } = false;
        [JsonProperty]
        public bool DisplayConnectionDetails { get; set; } = false;
        [JsonProperty]
        public bool InsertNewMembersOnRefresh { get; set; } = false;
    }
}
