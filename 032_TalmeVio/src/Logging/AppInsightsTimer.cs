/*
 * Ties an Application Insights operation to a Serilog timed operation so that both end together,
 * and exposes the span's name, type, target and extra properties through ITimer. Dependency spans
 * keep type and target in their own fields, while other spans hold them as custom properties. The
 * request subclass adds the outcome and starts it as successful.
 */
using System;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace TalmeVio.Logging
{
    /// <summary>
    /// Timer over an Application Insights operation and the Serilog timed operation started with it.
    /// Disposing it ends both, which sends the span.
    /// </summary>
    public class AppInsightsTimer<T> : ITimer where T : OperationTelemetry
    {
        protected readonly IOperationHolder<T> _operation;
        private readonly IDisposable _logOperation;

        public AppInsightsTimer(IOperationHolder<T> operation, IDisposable logOperation)
        {
            _operation = operation;
            _logOperation = logOperation;
        }

        public string Name { get => _operation.Telemetry.Name; set => _operation.Telemetry.Name = value; }

        public string Type
        {
            // Only dependency telemetry has Type and Target fields, so any other span, such as a
            // request, keeps them under the "type" and "target" properties.
            get => _operation.Telemetry is DependencyTelemetry dp ? dp.Type : GetProperty("type");
            set { if (_operation.Telemetry is DependencyTelemetry dp) dp.Type = value; else SetProperty("type", value); }
        }

        public string Target
        {
            get => _operation.Telemetry is DependencyTelemetry dp ? dp.Target : GetProperty("target");
            set { if (_operation.Telemetry is DependencyTelemetry dp) dp.Target = value; else SetProperty("target", value); }
        }

        public void SetProperties(params (string name, object value)[] properties)
        {
            // Values are stored as their ToString text, and a null value is stored as null.
            foreach (var (name, value) in properties)
                SetProperty(name, value?.ToString());
        }

        private string GetProperty(string name) => _operation.Telemetry.Properties.TryGetValue(name, out string value) ? value : null;

        private void SetProperty(string name, string value) => _operation.Telemetry.Properties[name] = value;

        public void Dispose()
        {
            // The finally block ends the telemetry operation, which sends the span, even when
            // ending the log operation throws.
            try
            {
                _logOperation?.Dispose();
            }
            finally
            {
                _operation.Dispose();
            }
        }
    }

    /// <summary>
    /// Timer for an incoming request sent to Application Insights as a request span with its outcome.
    /// </summary>
    public class AppInsightsRequestTimer : AppInsightsTimer<RequestTelemetry>, IRequestTimer
    {
        public AppInsightsRequestTimer(IOperationHolder<RequestTelemetry> operation, IDisposable logOperation) : base(operation, logOperation)
        {
            // Marks the request as successful until a caller says otherwise.
            Success = true;
        }

        /// <summary>
        /// An unset outcome reads as success.
        /// </summary>
        public bool Success { get => _operation.Telemetry.Success ?? true; set => _operation.Telemetry.Success = value; }

        public string ResponseCode { get => _operation.Telemetry.ResponseCode; set => _operation.Telemetry.ResponseCode = value; }
    }
}
