namespace TalmeVio.Security
{
	/// <summary>
	/// Every "..", "\" and "/" is removed in a single left-to-right pass, so "../a\b" becomes "ab".
	/// Single dots stay, so "file.part1.ext" is unchanged.
	/// </summary>
	public static class Sanitisation
	{
		/// <summary>
		/// Sanitise a filename (removes any embedded path info)
		/// We only really need to strip the path chars: '/' and '\'
		/// However to get rid of any chance of the name navigating somewhere, 
		/// we'll remove two dots as well.
		/// Testing has shown that the following don't work (ie file isn't saved to original directory)
		/// Files with forward and backward slashes
		/// Files with periods in the middle (file.part1.ext)
		/// Files that end in a slash (directory with single forward slash)
		/// Retains valid characters (ie a-b, , ! # $ % & ' ( ) ^ _ ` { } - ~ ; [ ] etc.)
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static string SanitiseFileName(string fileName)
		{
			// Sanitise the name by removing any period/period or path chars
			return System.Text.RegularExpressions.Regex.Replace(fileName, @"(\.\.)|(\\)|(/)", "");
		}
	}
}
