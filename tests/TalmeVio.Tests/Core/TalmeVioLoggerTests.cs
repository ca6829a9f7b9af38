using System.Collections.Generic;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace TalmeVio.Tests.Core {
  public class TalmeVioLoggerTests {
    private class CollectingSink : ILogEventSink {
      public readonly List<LogEvent> Events = new List<LogEvent>();
      public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    [Fact]
    public void ATimerWritesItsMessageAndElapsedTimeWhenDisposed() {
      var sink = new CollectingSink();
      // Verbose is the minimum level, so no level filter can drop the event under test.
      var logger = new TalmeVioLogger(new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger());

      // The using body is empty because the event is written once, at Dispose.
      using (logger.InformationTimer("Loading {Book}", "Sales")) { }

      LogEvent written = Assert.Single(sink.Events);
      Assert.Equal(LogEventLevel.Information, written.Level);
      // Serilog renders a string property with quotes.
      Assert.Equal("\"Sales\"", written.Properties["Book"].ToString());
      Assert.True(written.Properties.ContainsKey("Elapsed"));
    }
  }
}
