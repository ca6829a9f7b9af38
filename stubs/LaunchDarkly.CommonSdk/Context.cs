// Stand-in for LaunchDarkly.Sdk.Context: the evaluation context (kind and key) that flags are asked about.
// No flag service is reached here, so callers get their flags' default values.
namespace LaunchDarkly.Sdk
{
	public struct Context
	{
		Context(string kind, string key) { Kind = kind; Key = key; }
		public string Kind { get; private set; }
		public string Key { get; private set; }
		public static Context New(string key) { return new Context("user", key); }
		public static Context New(string kind, string key) { return new Context(kind, key); }
	}
}
