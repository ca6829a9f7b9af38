namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// A column member. Value is untyped, so callers must cast it to the type the hierarchy uses.
    /// </summary>
    public interface IMember : IControl
    {
        string TableName { get; }
        string ColumnName { get; }
        string Caption { get; }

        /// <summary>
        /// Get the value of the member
        /// </summary>
        /// <remarks>
        /// The type of the value depends on the hierarchy
        /// </remarks>
        object Value { get; }
    }
}
