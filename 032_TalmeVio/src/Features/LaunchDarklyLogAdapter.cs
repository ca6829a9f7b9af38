using System;
using LaunchDarkly.Logging;
using ILogger = TalmeVio.TalmeVioLogger;

namespace TalmeVio.Features
{
	/// <summary>
	/// Bridges the LaunchDarkly SDK logging output to the application's
	/// <see cref="ILogger"/> instance, so that SDK diagnostic output reaches the
	/// application's log. Each SDK channel writes through the logger supplied
	/// at construction.
	/// </summary>
	internal class LaunchDarklyLogAdapter : ILogAdapter
	{
		private readonly ILogger _logger;

		public LaunchDarklyLogAdapter(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Each channel keeps its SDK channel name so entries from different SDK components stay
		/// distinguishable in the log.
		/// </summary>
		public IChannel NewChannel(string name) => new Channel(_logger, name);

		/// <summary>
		/// The SDK's Debug level maps to Verbose, and any level other than Debug, Info or Warn maps
		/// to Error.
		/// </summary>
		private static ILogger.LogEventLevel MapLevel(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Debug: return ILogger.LogEventLevel.Verbose;
				case LogLevel.Info: return ILogger.LogEventLevel.Information;
				case LogLevel.Warn: return ILogger.LogEventLevel.Warning;
				default: return ILogger.LogEventLevel.Error;
			}
		}

		private class Channel : IChannel
		{
			private readonly ILogger _logger;
			private readonly string _name;

			public Channel(ILogger logger, string name)
			{
				_logger = logger;
				_name = name;
			}

			/// <summary>
			/// This asks the application logger whether the mapped level is on, so SDK filtering
			/// follows the application's own minimum level.
			/// </summary>
			public bool IsEnabled(LogLevel level) => _logger.IsEnabled(MapLevel(level));

			public void Log(LogLevel level, object message)
			{
				// A null message is logged as a null property instead of throwing.
				Write(level, message?.ToString());
			}

			public void Log(LogLevel level, string format, object arg0)
			{
				Write(level, SafeFormat(format, arg0));
			}

			public void Log(LogLevel level, string format, object arg0, object arg1)
			{
				Write(level, SafeFormat(format, arg0, arg1));
			}

			public void Log(LogLevel level, string format, params object[] args)
			{
				Write(level, SafeFormat(format, args));
			}

			private void Write(LogLevel level, string message)
			{
				// The channel name and message are passed as template properties rather than
				// concatenated, so braces inside an SDK message are not parsed as placeholders.
				_logger.Write(MapLevel(level), "LaunchDarkly SDK [{ldChannel}]: {ldMessage}", _name, message);
			}

			private static string SafeFormat(string format, params object[] args)
			{
				try
				{
					return string.Format(format, args);
				}
				catch (FormatException)
				{
					// Fall back to the raw format string rather than silently dropping
					// diagnostic output because the SDK sent a template with unexpected
					// placeholder counts.
					return format;
				}
			}
		}
	}
}
