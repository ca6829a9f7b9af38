// Stand-in for LaunchDarkly.Logging: the adapter and channel interfaces through which the feature-flag SDK logs.
namespace LaunchDarkly.Logging
{
	public enum LogLevel { Debug, Info, Warn, Error, None }

	public interface IChannel
	{
		bool IsEnabled(LogLevel level);
		void Log(LogLevel level, object message);
		void Log(LogLevel level, string format, object arg0);
		void Log(LogLevel level, string format, object arg0, object arg1);
		void Log(LogLevel level, string format, params object[] args);
	}

	public interface ILogAdapter
	{
		IChannel NewChannel(string name);
	}
}
