namespace TalmeVio.Data
{
	/// <summary>
	/// Identifies the driver used to read text files.
	/// </summary>
	public enum TextDrivers
	{
		/// <summary>
		/// Zero is the enum default, so an unset driver means MicrosoftAceOledb12.
		/// </summary>
		MicrosoftAceOledb12 = 0,
		MicrosoftAccessTextDriver = 1,
		MicrosoftTextDriver = 2,
		MicrosoftAccessTextDriverAscii = 3,
		MicrosoftTextDriverAscii = 4,
		TalmeVioCsvClient = 5
	}
}
