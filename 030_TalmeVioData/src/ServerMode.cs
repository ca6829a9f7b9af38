namespace TalmeVio.Data
{
	/// <summary>
	/// Identifies the mode a server is running in.
	/// </summary>
	public enum ServerMode
	{
		/// <summary>
		/// Zero is the default, so an unset ServerMode reads as Multidimensional.
		/// </summary>
		Multidimensional = 0,
		SharePoint = 1,
		Tabular = 2
	}
}
