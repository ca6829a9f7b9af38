/*
 * Holds whether a named database is available and a description; the debugger shows availability
 * and name.
 */
using System.Diagnostics;


namespace TalmeVio.Data.Access
{
	[DebuggerDisplay("IsAvailable={IsAvailable} ({Name})")]
	/// <summary></summary>
	public class DatabaseStatus
	{
		/// <summary></summary>
		public bool IsAvailable { get; set; }

		/// <summary></summary>
		public string Name { get; set; }

		/// <summary></summary>
		public string Description { get; set; }

	}
}
