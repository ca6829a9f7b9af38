using System;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Identifies the causes of a data access exception.
	/// </summary>
	[Flags]
	public enum ExceptionCauses
	{
		/// <summary>
		/// Flags enum: add causes as distinct powers of two so they combine bitwise.
		/// </summary>
		CubeDoesNotExistOrNotProcessed = 1,
		/// <summary>
		/// The connection to the server was lost or never made.
		/// </summary>
		NotConnected = 2
	}
}
