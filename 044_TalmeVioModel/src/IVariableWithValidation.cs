namespace TalmeVio
{
    /// <summary>
    /// A variable whose value (e.g. read from a cell) may be invalid, and that can say why.
    /// </summary>
    public interface IVariableWithValidation<T> : IVariable<T>
    {
        bool IsValid { get; }
        bool TryValidateValue(out object value, out string validationErrorMessage);
        bool TryValidateValue(out T value, out string validationErrorMessage);
    }
}
