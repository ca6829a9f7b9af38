/*
 * Serilog enricher that, when a log event carries an HttpRequestExceptionWithDetails, adds its
 * status code and response content as the HttpStatusCode and HttpContent properties unless they
 * are already present.
 */
using Serilog.Core;
using Serilog.Events;

namespace TalmeVio {
	class HttpExceptionEnricher : ILogEventEnricher {
		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) {
			if (logEvent.Exception is HttpRequestExceptionWithDetails ex) {
				logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("HttpStatusCode", ex.StatusCode, destructureObjects: false));
				logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("HttpContent", ex.Content, destructureObjects: false));
			}
		}
	}
}
