/*
 * A submission groups the cell and model changes for one workspace. Each CellChange identifies a
 * cell by model id and entity long ids, and carries its current and new content either as text or
 * as a number. Optional values that are null are left out of the JSON.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class Submission
    {
        public string operation;
        public string workspaceId;
        public CellChange[] cellChanges;
        public ModelChange[] modelChanges;
    }

    public class CellChange
    {
        public bool asText;
        public string modelId;
        public bool noCurrentValue;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string currentDisplayText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string currentText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? currentValue;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string newText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? newValue;
        public long[] entityLongIds;

        /// <summary>
        /// As a plain long this value is never null, so it is written even when left at 0.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long viewIndex;
    }

    public class ModelChange
    {
    }
}
