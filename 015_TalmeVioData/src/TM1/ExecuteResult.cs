/*
 * Models the reply to a process execution: the raw status text is read into a private field and
 * exposed as a parsed enum, next to an error log file object.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    internal class ProcessExecuteResultResponse : Response
    {
        #region Properties
        /// <summary>
        /// Newtonsoft fills this private field because of the attribute, and the string is parsed
        /// again on each read of the property below rather than once at deserialization.
        /// </summary>
        [JsonProperty("ProcessExecuteStatusCode")]
        private string _processExecuteStatusCode;

        /// <summary>
        /// JsonIgnore keeps the enum view out of the JSON, so only the raw string key above is read
        /// or written.
        /// </summary>
        [JsonIgnore]
        public ProcessExecuteStatusCodes ProcessExecuteStatusCode { get { return TalmeVio.Enum.ParseEnum<ProcessExecuteStatusCodes>(_processExecuteStatusCode); } }

        public ErrorLogFile ErrorLogFile { get; set; }
        #endregion Properties

        internal enum ProcessExecuteStatusCodes
        {
            CompletedSuccessfully,
            Aborted,
            HasMinorErrors,
            QuitCalled,
            CompletedWithMessages,
            RollbackCalled
        }
    }

    internal class ErrorLogFile
    {

    }
}
