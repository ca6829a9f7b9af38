using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Process objects.
    /// </summary>
    internal class ProcessesResponse : Response
    {
        /// <summary>
        /// Gets or sets the processes.
        /// </summary>
        [JsonProperty("value")]
        public Process[] Processes { get; set; }
    }

    /// <summary>
    /// /// Process objects.
    /// </summary>
    internal class Process : NamedObject
    {
        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        public ProcessParameter[] Parameters { get; set; }

        /// <summary>
        /// Gets or sets the local variables.
        /// </summary>
        public ProcessVariable[] Variables { get; set; }
    }

    /// <summary>
    /// Named and typed value.
    /// </summary>
    internal class ProcessParameter
    {
        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value to be passed to the parameter.
        /// </summary>
        public object Value { get; set; }
        #region Get Expanded Process (Not Used)

        /// <summary>
        /// Gets or sets the prompt for the parameter.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Prompt { get; set; }

        /// <summary>
        /// Gets or sets the value type: String, Numeric, or Undefined.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        #endregion Get Expanded Process (Not Used)
    }

    /// <summary>
    /// Named and typed value.
    /// </summary>
    internal class ProcessVariable
    {
        /// <summary>
        /// Gets or sets the name of the variable.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the initial value. For string variables this is the first 256 bytes of the value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets where in the tab-seperated data source the value is taken from. Zero indexed.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the start position in characters in the field in the source data.
        /// </summary>
        public int StartByte { get; set; }

        /// <summary>
        /// Gets or sets the end position in characters in the field in the source data.
        /// </summary>
        public int EndByte { get; set; } // -1 indicates not set
    }

    /// <summary>
    /// Named and typed value.
    /// </summary>
    internal class NameValuePair
    {
        /// <summary>
        /// Gets or sets the name of the variable.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value assigned to or returned from the variable.
        /// </summary>
        public object Value { get; set; }
    }
}
