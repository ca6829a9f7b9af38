namespace TalmeVio.Extensions
{
	public static class ArrayExtensions
	{
		/// <summary>
		/// A copy of a two-dimensional array with the given size (zero-based); cells the source covers keep
		/// their value, the rest stay default.
		/// </summary>
		public static T[,] ResizeArray<T>(this T[,] values, int rows, int columns)
		{
			T[,] result = new T[rows, columns];
			int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
			for (int r = 0; r < rows && r0 + r <= values.GetUpperBound(0); r++)
				for (int c = 0; c < columns && c0 + c <= values.GetUpperBound(1); c++)
					result[r, c] = values[r0 + r, c0 + c];
			return result;
		}
	}
}
