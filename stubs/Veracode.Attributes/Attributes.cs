// Stand-in for the Veracode attributes: markers read only by the static-analysis scanner; they do nothing at run time.
using System;

namespace Veracode.Attributes
{
	public enum LogLevel { Debug, Info, Warning, Error }

	/// <summary>Marks a method that cleans a file path, with the note the scanner reports.</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class FilePathCleanserAttribute : Attribute
	{
		public FilePathCleanserAttribute(string mitigation) { Mitigation = mitigation; }
		public string Mitigation { get; private set; }
	}

	/// <summary>Marks a method whose named arguments are logged at the given level.</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
	public sealed class TalmeVioLoggingAttribute : Attribute
	{
		public TalmeVioLoggingAttribute(LogLevel level, string[] arguments) { Level = level; Arguments = arguments; }
		public LogLevel Level { get; private set; }
		public string[] Arguments { get; private set; }
	}
}

namespace VeracodeAttributes
{
	// The older namespace of the same markers; the callers import it but use none of its members.
	internal static class Namespace { }
}
