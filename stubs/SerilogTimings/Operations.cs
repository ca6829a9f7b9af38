// Stand-in for SerilogTimings: ILogger.OperationAt(level).Time(template, args) returns a handle whose
// disposal writes the message with the elapsed time at that level.
using System;
using System.Diagnostics;
using System.Linq;
using Serilog;
using Serilog.Events;

namespace SerilogTimings
{
    /// <summary>
    /// Starts timed operations written at one level.
    /// </summary>
    public class LevelledOperation
    {
        private readonly ILogger _logger;
        private readonly LogEventLevel _level;

        public LevelledOperation(ILogger logger, LogEventLevel level)
        {
            _logger = logger;
            _level = level;
        }

        /// <summary>
        /// Starts timing now; disposing the result writes "{template} completed in {Elapsed} ms".
        /// </summary>
        public IDisposable Time(string messageTemplate, params object[] args)
        {
            return new Operation(_logger, _level, messageTemplate, args ?? new object[0]);
        }

        private sealed class Operation : IDisposable
        {
            private readonly ILogger _logger;
            private readonly LogEventLevel _level;
            private readonly string _messageTemplate;
            private readonly object[] _args;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private bool _disposed;

            public Operation(ILogger logger, LogEventLevel level, string messageTemplate, object[] args)
            {
                _logger = logger;
                _level = level;
                _messageTemplate = messageTemplate;
                _args = args;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _stopwatch.Stop();
                _logger.Write(_level, _messageTemplate + " completed in {Elapsed:0.0} ms",
                    _args.Concat(new object[] { _stopwatch.Elapsed.TotalMilliseconds }).ToArray());
            }
        }
    }
}

namespace SerilogTimings.Extensions
{
    public static class LoggerOperationExtensions
    {
        /// <summary>
        /// Operations timed through the result are written at the given level.
        /// </summary>
        public static LevelledOperation OperationAt(this ILogger logger, LogEventLevel level)
        {
            return new LevelledOperation(logger, level);
        }
    }
}
