namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Class that provides static methods to create ListItemViewModel objects.
    /// </summary>
    public static class ListItemViewModel
    {
        /// <summary>
        /// Create a <see cref="ListItemViewModel{T}"/>.
        /// </summary>
        /// <typeparam name="T">The type of value.</typeparam>
        /// <param name="value">The content of <see cref="ListItemViewModel{T}.Value"/>.</param>
        /// <returns>ListItemViewModel.</returns>
        public static ListItemViewModel<T> Create<T>(T value) => new ListItemViewModel<T>(value);

        /// <summary>
        /// Create a <see cref="ListItemViewModel{T}"/>.
        /// </summary>
        /// <typeparam name="T">The type of value.</typeparam>
        /// <param name="ctx">The application context.</param>
        /// <param name="value">The content of <see cref="ListItemViewModel{T}.Value"/>.</param>
        /// <param name="caption">The title of the item, if not supplied will use value.ToString().</param>
        /// <returns>ListItemViewModel.</returns>
        public static ListItemViewModel<T> Create<T>(ApplicationContext ctx, T value, string caption = null) => new ListItemViewModel<T>(ctx, value?.ToString(), value, caption);
    }
}
