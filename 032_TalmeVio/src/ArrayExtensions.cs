namespace TalmeVio
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// The value for the index-th item from a worksheet function's array argument: a shorter
        /// array (for example a single value given for every item) repeats its last value, and an
        /// empty or missing one gives default.
        /// </summary>
        public static T GetArrayArgumentAtIndex<T>(this T[] values, int index)
        {
            if (values == null || values.Length == 0)
                return default(T);
            return values[index < values.Length ? index : values.Length - 1];
        }
    }
}
