namespace TalmeVio.Reflection
{
	/// <summary>
	/// Facts about the product's own assembly.
	/// </summary>
	public static class Assembly
	{
		/// <summary>
		/// The product's version: the version of this assembly.
		/// </summary>
		public static System.Version GetVersion()
		{
			return typeof(Assembly).Assembly.GetName().Version;
		}
	}
}
