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
		Fenroro = 3
	}
}
