using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace TalmeVio {
	public class ActivityEnricher : ILogEventEnricher {
		
		/// <summary>
		/// Attach TraceId and SpanId properties to log events using the <see cref="Activity.Current"/>.
		/// This will be either the current span (if using OTEL-style activity tracing, which X3 doesn't), or the current activity (if using legacy W3C tracing).
		/// </summary>
		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) {

			// Check that activity ID format = W3C.
			// If this is not set, we generate activities with hierarchical IDs, and these
			// cannot be correlated with HTTP calls.
			// This happens because activities started higher up the call-stack via a call to Activity.Start
			// do not have a ParentID set.
			var current = Activity.Current;
			// Only W3C-format activities carry trace and span ids that correlate with HTTP calls;
			// anything else yields empty strings.
			var useW3C = current is not null && current.IdFormat == ActivityIdFormat.W3C;

			var traceId = useW3C ? current.TraceId.ToHexString() : string.Empty;
			var spanId = useW3C ? current.SpanId.ToHexString() : string.Empty;

			// AddPropertyIfAbsent keeps any TraceId or SpanId already set on the event.
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("TraceId", traceId, destructureObjects: false));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SpanId", spanId, destructureObjects: false));
		}
	}
}
