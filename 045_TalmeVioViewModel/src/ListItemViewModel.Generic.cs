namespace TalmeVio.ViewModel
{
    /// <inheritdoc />
    /// <summary>
    /// ViewModel for a List item.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    public class ListItemViewModel<T> : ListItemViewModelBase
    {
        private T _value;

        /// <summary>
        /// Gets or sets the list item value.
        /// </summary>
        public T Value
        {
            get => _value;
            // Going through the setter raises a change notification even during construction.
            set => CompareAndUpdate(ref _value, value);
        }

        /// <inheritdoc />
        public ListItemViewModel(T value)
        {
            Value = value;
        }

        /// <inheritdoc />
        public ListItemViewModel(ApplicationContext ctx, string name, T value, string caption = null)
            : base(ctx, name, caption)
        {
            // The name is passed separately from the caption; the factory uses value.ToString()
            // for it.
            Value = value;
        }
    }
}
