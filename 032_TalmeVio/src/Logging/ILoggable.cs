namespace TalmeVio.Logging
{
    /// <summary>
    /// Something that carries its own log message, written by TalmeVioLogger.Write(ILoggable).
    /// </summary>
    public interface ILoggable
    {
        /// <summary>
        /// The level to write at; null writes at Verbose.
        /// </summary>
        TalmeVioLogger.LogEventLevel? Level { get; }

        string MessageTemplate { get; }

        object[] Parameters { get; }
    }
}
