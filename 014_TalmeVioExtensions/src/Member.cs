namespace TalmeVio.Extensions
{
	/// <summary>
	/// A simple implementation of the IMember interface.
	/// </summary>
	public class Member : IMember
	{
		/// <summary>
		/// Leaves both properties null; their setters are private, so they stay null.
		/// </summary>
		public Member()
		{
		}

		/// <summary>
		/// Values are stored as given, without null or empty checks.
		/// </summary>
		public Member(string uniqueName, string caption)
		{
			UniqueName = uniqueName;
			Caption = caption;
		}

		/// <summary>
		/// Gets the unique name of the member
		/// </summary>
		public string UniqueName { get; private set; }

		/// <summary>
		/// Gets the description of the member
		/// </summary>
		public string Caption { get; private set; }
	}
}
