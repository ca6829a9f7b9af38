/*
 * Turns Serilog events into single-line JSON and attaches deployment identity to them.
 * JsonLogFormatter builds a JObject from the timestamp, mapped level, raw message template,
 * selected properties and any exception, then writes it unindented with a trailing newline.
 * ResourceEnricher copies the TelemetryResource fields onto each event as string properties, which
 * the formatter then emits like any other scalar.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Serilog.Formatting;

namespace TalmeVio.Logging
{
    /// <summary>
    /// Writes each event as one JSON object on a line of its own, with fixed timestamp, level and
    /// message fields, then properties.
    /// </summary>
    public sealed class JsonLogFormatter : ITextFormatter
    {
        public void Format(LogEvent logEvent, TextWriter output)
        {
            // The timestamp is shifted to UTC with millisecond precision, so 14:30 at +02:00 is
            // written as 12:30:00.000Z. The message is the unrendered template text, so
            // placeholders like {UserId} stay as written.
            var obj = new JObject
            {
                ["timestamp"] = logEvent.Timestamp.UtcDateTime.ToString(
                    "yyyy-MM-ddTHH:mm:ss.fffZ",
                    CultureInfo.InvariantCulture),
                ["level"] = MapLevel(logEvent.Level),
                ["message"] = logEvent.MessageTemplate.Text
            };

            // Properties are added after the fixed fields, so a property named timestamp, level or
            // message replaces the fixed value.
            foreach (var prop in logEvent.Properties)
            {
                // TraceId and SpanId are renamed to snake case and written only when they are
                // non-empty strings.
                if (prop.Key == "TraceId")
                {
                    WriteRenamed(obj, "trace_id", prop.Value);
                }
                else if (prop.Key == "SpanId")
                {
                    WriteRenamed(obj, "span_id", prop.Value);
                }
                else if (prop.Value is ScalarValue scalar && scalar.Value != null)
                {
                    // Only non-null scalars are kept; structure, sequence and dictionary values
                    // are dropped.
                    obj[prop.Key] = ScalarToToken(scalar.Value);
                }
            }

            if (logEvent.Exception != null)
            {
                // stack_trace holds the exception's ToString output, which includes the type,
                // message and inner exceptions as well as the stack.
                obj["error"] = new JObject
                {
                    ["type"] = logEvent.Exception.GetType().FullName,
                    ["message"] = logEvent.Exception.Message,
                    ["stack_trace"] = logEvent.Exception.ToString()
                };
            }

            // Formatting.None keeps each object on one line, so every event is exactly one
            // newline-terminated line.
            output.WriteLine(obj.ToString(Formatting.None));
        }

        private static void WriteRenamed(
            JObject obj,
            string name,
            LogEventPropertyValue value)
        {
            if (value is ScalarValue scalar &&
                scalar.Value is string text &&
                text.Length > 0)
            {
                obj[name] = text;
            }
        }

        /// <summary>
        /// The listed boolean and numeric types stay typed JSON values; anything else, such as a
        /// DateTime or Guid, becomes an invariant-culture string.
        /// </summary>
        private static JToken ScalarToToken(object value)
        {
            switch (value)
            {
                case bool b:
                    return b;
                case int i:
                    return i;
                case long l:
                    return l;
                case double d:
                    return d;
                case float f:
                    return f;
                case decimal m:
                    return m;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fatal folds into error; Verbose and Debug both fall through to debug.
        /// </summary>
        private static string MapLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                    return "error";
                case LogEventLevel.Warning:
                    return "warn";
                case LogEventLevel.Information:
                    return "info";
                default:
                    return "debug";
            }
        }
    }

    public sealed class ResourceEnricher : Serilog.Core.ILogEventEnricher
    {
        private readonly TelemetryResource _resource;

        public ResourceEnricher(TelemetryResource resource)
        {
            _resource = resource;
        }

        public void Enrich(
            LogEvent logEvent,
            Serilog.Core.ILogEventPropertyFactory propertyFactory)
        {
            Add(logEvent, propertyFactory,
                "service_name", _resource.ServiceName);
            Add(logEvent, propertyFactory,
                "deployment_environment_name",
                _resource.DeploymentEnvironmentName);
            Add(logEvent, propertyFactory,
                "deployment_environment_region",
                _resource.DeploymentEnvironmentRegion);
            Add(logEvent, propertyFactory,
                "deployment_environment_category",
                _resource.DeploymentEnvironmentCategory);
            Add(logEvent, propertyFactory,
                "version", _resource.Version);
        }

        private static void Add(
            LogEvent logEvent,
            Serilog.Core.ILogEventPropertyFactory propertyFactory,
            string name,
            string value)
        {
            // Null values add nothing; TelemetryResource already turns empty strings into null.
            if (value == null)
                return;

            // AddPropertyIfAbsent leaves any property the event already carries under that name
            // untouched.
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(name, value, false));
        }
    }
}
