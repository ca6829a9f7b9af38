namespace TalmeVio.Data
{
	/// <summary>
	/// Identifies the type of resolver in use.
	/// </summary>
	public enum ResolverTypes
	{
		/// <summary>
		/// Zero is the enum default, so an unset resolver reads as None.
		/// </summary>
		None = 0,
		Ims = 1,
		TalmeVioDemo = 2,
		Fenroro = 3,
		Dorrilia = 4,
		DorriliaWorkspace = 5,
		Engine = 6,
		InMemoryStorage = 7,
		OpenSharpTM1 = 8,
		OraclePBCS = 9,
		Private = 10,
		Public = 11,
		Repository = 12,
		Sai360 = 13,
		SeeTalmeVioFile = 14,
		TalmeVioSDK = 15,
		Transport = 16,
	}
}
