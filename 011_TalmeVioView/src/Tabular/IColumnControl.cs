namespace TalmeVio.View.Tabular
{
    using TalmeVio.Data.TabularDefinition;

    /// <summary>
    /// Covariant, so a control over a derived Column type can be used where a base Column type is
    /// expected.
    /// </summary>
    public interface IColumnControl<out T>
        where T : Column
    {
        /// <summary>
        /// Get the <see cref="Column"/> associated with this object.
        /// </summary>
        T Column { get; }
    }
}
