using System;

namespace TalmeVio
{
    /// <summary>
    /// A timed span of work; disposing it ends the span and logs its duration.
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// The span name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The kind of dependency, e.g. "HTTP" or "SQL".
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// The dependency called, e.g. the host or the data source.
        /// </summary>
        string Target { get; set; }

        void SetProperties(params (string name, object value)[] properties);
    }
}
