namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Server Sandbox.
    /// GET /Sandboxes
    /// </summary>
    internal class SandboxesResponse : Response
    {
        /// <summary>
        /// Gets or sets the sandbox list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("value")]
        public Sandbox[] Sandboxes { get; set; }
    }

    /// <summary>
    /// Sandbox object.
    /// </summary>
    internal class Sandbox : NamedObject
    {
        /// <summary>
        /// Gets or sets a value indicating whether the sandbox is loaded (in memory).
        /// </summary>
        public bool IsLoaded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sandbox is the active sandbox.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sandbox is queued and waiting for the active sandbox to stop.
        /// </summary>
        public bool IsQueued { get; set; }
    }
}
