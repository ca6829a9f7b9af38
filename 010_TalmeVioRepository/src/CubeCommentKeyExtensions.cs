using System.Collections.Generic;

namespace TalmeVio.Repository
{
	/// <summary>
	/// Cube comment keys are a workbook key followed by "^member" segments, e.g. "K^m1^m2".
	/// </summary>
	internal static class CubeCommentKeyExtensions
	{
		/// <summary>
		/// The key's parent prefixes and the key itself, shortest first: "K^m1^m2" gives "K", "K^m1" and "K^m1^m2".
		/// An empty leading part (a key starting with "^") gives no prefix.
		/// </summary>
		public static IEnumerable<string> ToSubKeys(this string key)
		{
			for (int i = key.IndexOf('^'); i >= 0; i = key.IndexOf('^', i + 1))
				if (i > 0)
					yield return key.Substring(0, i);
			yield return key;
		}
	}
}
