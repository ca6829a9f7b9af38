using System;
using System.Runtime.CompilerServices;

namespace TalmeVio
{
    /// <summary>
    /// The product's logger: a Serilog logger with timers and pushed properties (see TalmeVioLogger).
    /// </summary>
    public interface ITalmeVioLogger : Serilog.ILogger
    {
        void Write(TalmeVioLogger.LogEventLevel level, Exception exception, string messageTemplate, params object[] propertyValues);

        ITimer VerboseTimer(string messageTemplate, params object[] args);
        ITimer DebugTimer(string messageTemplate, params object[] args);
        ITimer InformationTimer(string messageTemplate, params object[] args);

        Logging.IRequestTimer VerboseRequestTimer(string messageTemplate, params object[] args);
        Logging.IRequestTimer DebugRequestTimer(string messageTemplate, params object[] args);
        Logging.IRequestTimer InformationRequestTimer(string messageTemplate, params object[] args);

        /// <summary>
        /// The value of the most recent push of the property on this thread, or null.
        /// </summary>
        dynamic GetPushedProperty(string propName);
        IDisposable PushProperty(string name, object value, bool destructureObjects = false);
        IDisposable PushCallerName([CallerMemberName] string caller = null);
        IDisposable PushProperties(bool destructureObjects = false, params (string propertyName, object value)[] properties);
        string CallerName([CallerMemberName] string caller = null);
        IDisposable WriteThreadInfo(string callee, [CallerMemberName] string caller = null);

        void Flush();
    }
}
