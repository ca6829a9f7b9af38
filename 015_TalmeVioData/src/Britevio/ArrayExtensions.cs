using System.Linq;

namespace TalmeVio.Data.Britevio
{
	/// <summary>
	/// Joins the pages of a paged response.
	/// </summary>
	internal static class ArrayExtensions
	{
		/// <summary>
		/// The items of the first array followed by those of the second; a null array counts as empty.
		/// </summary>
		public static T[] ConcatArrays<T>(this T[] first, T[] second) => (first ?? new T[0]).Concat(second ?? new T[0]).ToArray();
	}
}
