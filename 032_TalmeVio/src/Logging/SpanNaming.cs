namespace TalmeVio.Logging
{
    /// <summary>
    /// How Application Insights spans started by timers are named.
    /// </summary>
    public enum SpanNaming
    {
        /// <summary>
        /// The message template, with no values bound.
        /// </summary>
        MessageTemplate,

        /// <summary>
        /// The message rendered with its values.
        /// </summary>
        RenderedMessage
    }
}
