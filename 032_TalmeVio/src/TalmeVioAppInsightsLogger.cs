/*
 * Extends the base logger so that, besides normal logging, timed operations and exceptions are
 * also sent to Application Insights through one static TelemetryClient. Each timer method checks
 * the level and starts an Application Insights operation. Plain timers use dependency telemetry
 * and request timers use request telemetry. It then starts a log operation and wraps both in a
 * timer object. Exception writes call the base Write first, then track an ExceptionTelemetry
 * carrying the rendered message and a mapped severity. While TelemetryClient is null, nothing goes
 * to Application Insights and the timer methods return null.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights;
using TalmeVio.Logging;
using ILogger = Serilog.ILogger;
using Log = Serilog.Log;
using System.Diagnostics;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace TalmeVio
{
    public class TalmeVioAppInsightsLogger : TalmeVioLogger
    {
        /// <summary>
        /// Chooses the operation name. With SpanNaming.RenderedMessage, the rendered message
        /// replaces the name returned by BindOperation.
        /// </summary>
        private readonly SpanNaming _spanNaming;

        internal TalmeVioAppInsightsLogger(ILogger logger, IMetricRecorder recorder, SpanNaming spanNaming)
                    : base(logger, recorder)
        {
            _spanNaming = spanNaming;
        }

        public override void Flush()
        {
            // The null-conditional call makes Flush do nothing until a client has been assigned.
            TelemetryClient?.Flush();
        }

        public static string ConnectionString { get; internal set; }

        /// <summary>
        /// Static, so every instance shares one client; it is read again on each call through
        /// TryGetTelemetryClient.
        /// </summary>
        internal static TelemetryClient TelemetryClient { get; set; }

        private bool TryGetTelemetryClient(out TelemetryClient telemClient)
        {
            // Reading the property once into a local means the null check and the later use see
            // the same instance.
            telemClient = TelemetryClient;
            return telemClient != null;
        }

        private IDictionary<string, string> GetProperties()
        {
            var properties = new Dictionary<string, string>();
            AddMissingProps(properties);
            return properties;
        }

        /// <summary>
        /// Copies context-pushed values only for the keys listed in
        /// TalmeVioLogger.Properties.LogProperties.
        /// </summary>
        private void AddMissingProps(IDictionary<string, string> props)
        {
            foreach (string propKey in TalmeVioLogger.Properties.LogProperties)
            {
                AddMissingProp(props, propKey);
            }
        }

        private void AddMissingProp(IDictionary<string, string> props, string key)
        {
            // Keys already present are never overwritten, so values set earlier, such as those
            // bound from the message template, take precedence over pushed ones.
            if (!props.ContainsKey(key))
            {
                // The pattern match skips keys whose pushed value is null or not a string.
                if (GetPushedProperty(key) is string pushedProp)
                {
                    props[key] = pushedProp;
                }
            }
        }

        public override ITimer VerboseTimer(string messageTemplate, params object[] args)
        {
            // Plain timers are recorded as dependency telemetry, which
            // TryStartAppInsightsOperation marks as InProc against Application.
            return WriteTimer<DependencyTelemetry, ITimer>(MakeTimer<DependencyTelemetry>, LogEventLevel.Verbose, messageTemplate, args);
        }

        public override ITimer DebugTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<DependencyTelemetry, ITimer>(MakeTimer<DependencyTelemetry>, LogEventLevel.Debug, messageTemplate, args);
        }

        public override ITimer InformationTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<DependencyTelemetry, ITimer>(MakeTimer<DependencyTelemetry>, LogEventLevel.Information, messageTemplate, args);
        }

        public override IRequestTimer VerboseRequestTimer(string messageTemplate, params object[] args)
        {
            // Request timers start a RequestTelemetry operation and are wrapped in
            // AppInsightsRequestTimer instead of the generic timer.
            return WriteTimer<RequestTelemetry, IRequestTimer>(MakeRequestTimer, LogEventLevel.Verbose, messageTemplate, args);
        }

        public override IRequestTimer DebugRequestTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<RequestTelemetry, IRequestTimer>(MakeRequestTimer, LogEventLevel.Debug, messageTemplate, args);
        }

        public override IRequestTimer InformationRequestTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<RequestTelemetry, IRequestTimer>(MakeRequestTimer, LogEventLevel.Information, messageTemplate, args);
        }

        private static AppInsightsTimer<T> MakeTimer<T>(IOperationHolder<T> op, IDisposable logOperation)
            where T : OperationTelemetry
        {
            return new AppInsightsTimer<T>(op, logOperation);
        }

        private static AppInsightsRequestTimer MakeRequestTimer(IOperationHolder<RequestTelemetry> op, IDisposable logOperation)
        {
            return new AppInsightsRequestTimer(op, logOperation);
        }

        /// <summary>
        /// Returns null when the level is disabled or no Application Insights operation could be
        /// started, so callers of the public timer methods must accept a null timer.
        /// </summary>
        private TTimer WriteTimer<TOperation, TTimer>(
            Func<IOperationHolder<TOperation>, IDisposable, TTimer> newTimer,
            LogEventLevel level,
            string messageTemplate,
            params object[] args
            )
            where TOperation : OperationTelemetry, new()
            where TTimer : class
        {
            if (!IsEnabled(level))
            {
                return null;
            }

            if (!TryStartAppInsightsOperation(level, messageTemplate, args, out IOperationHolder<TOperation> appInsightsOp))
            {
                // No point bothering to log the timer.
                return null;
            }

            // throws in some cases.
            try
            {
                IDisposable logOperation = StartLogOperation(level, messageTemplate, args);
                return newTimer(appInsightsOp, logOperation);
            }
            catch
            {
                // Disposing the operation that was already started keeps it from staying open when
                // StartLogOperation or the timer factory throws. The exception is then rethrown
                // unchanged.
                appInsightsOp.Dispose();
                throw;
            }
        }

        private bool TryStartAppInsightsOperation<T>(LogEventLevel level, string messageTemplate, object[] args, out IOperationHolder<T> appInsightsOp)
            where T : OperationTelemetry, new()
        {
            try
            {
                if (TryGetTelemetryClient(out TelemetryClient telemClient))
                {
                    var flatProperties = new Dictionary<string, string>();
                    // flatProperties is filled by this call and later copied onto the telemetry.
                    // The returned string is the operation name unless rendered-message naming is
                    // selected.
                    string operationName = BindOperation(flatProperties, messageTemplate, args);

                    if (_spanNaming == SpanNaming.RenderedMessage)
                    {
                        operationName = RenderMessage(messageTemplate, args, level);
                    }

                    appInsightsOp = telemClient.StartOperation<T>(operationName);
                    // Only dependency telemetry gets Type and Target set; request telemetry keeps
                    // its defaults.
                    if (appInsightsOp.Telemetry is DependencyTelemetry dp)
                    {
                        dp.Type = "InProc";
                        dp.Target = "Application";
                    }

                    foreach (KeyValuePair<string, string> kv in flatProperties)
                    {
                        // Template-bound values are written first, so the later AddMissingProps
                        // call cannot replace them.
                        appInsightsOp.Telemetry.Properties[kv.Key] = kv.Value;
                    }

                    AddMissingProps(appInsightsOp.Telemetry.Properties);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while starting is swallowed and written to Trace, so a telemetry
                // problem makes the timer call return null instead of throwing.
                Trace.Write("Error in TryStartAppInsightsOperation" + ex.Message);
            }
            appInsightsOp = null;
            return false;
        }

        public override bool CanWriteNestedExceptions => true;

        /// <summary>
        /// Debug and Verbose both map to Verbose. Any unlisted level yields null, which leaves the
        /// telemetry severity unset.
        /// </summary>
        private SeverityLevel? GetSeverityLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal:
                    return SeverityLevel.Critical;
                case LogEventLevel.Error:
                    return SeverityLevel.Error;
                case LogEventLevel.Warning:
                    return SeverityLevel.Warning;
                case LogEventLevel.Information:
                    return SeverityLevel.Information;
                case LogEventLevel.Debug:
                    return SeverityLevel.Verbose;
                case LogEventLevel.Verbose:
                    return SeverityLevel.Verbose;
                default:
                    return null;
            }
        }

        private void TrackException(LogEventLevel level, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            // Nothing is tracked when the level is disabled or no client exists; the base Write
            // has already logged the event either way.
            if (IsEnabled(level) && TryGetTelemetryClient(out TelemetryClient telemClient))
            {
                // The original exception becomes the inner exception of an ApplicationException
                // whose message is the rendered template. Its type and stack therefore stay
                // reachable beneath the rendered text.
                var exInsights = new ExceptionTelemetry(new ApplicationException(RenderMessage(messageTemplate, propertyValues, level), exception))
                {
                    SeverityLevel = GetSeverityLevel(level)
                };

                // Only context-pushed properties are attached here; message template values appear
                // only inside the rendered message.
                foreach (KeyValuePair<string, string> kv in GetProperties())
                {
                    exInsights.Properties[kv.Key] = kv.Value;
                }

                telemClient.TrackException(exInsights);
            }
        }

        public override void Write(LogEventLevel level, Exception exception, string messageTemplate)
        {
            // The base Write always runs before tracking, so ordinary log output does not depend
            // on the Application Insights client.
            base.Write(level, exception, messageTemplate);
            TrackException(level, exception, messageTemplate);
        }

        public override void Write(LogEventLevel level, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            base.Write(level, exception, messageTemplate, propertyValues);
            TrackException(level, exception, messageTemplate, propertyValues);
        }

        public override void Write<T>(LogEventLevel level, Exception exception, string messageTemplate, T propertyValue)
        {
            base.Write(level, exception, messageTemplate, propertyValue);
            // Typed values are passed through TrackException's params array, so they are boxed
            // into an object array for rendering.
            TrackException(level, exception, messageTemplate, propertyValue);
        }

        public override void Write<T0, T1>(LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            base.Write(level, exception, messageTemplate, propertyValue0, propertyValue1);
            TrackException(level, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public override void Write<T0, T1, T2>(LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            base.Write(level, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
            TrackException(level, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }
    }
}
