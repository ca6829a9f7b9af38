namespace TalmeVio
{
    /// <summary>
    /// A variable with a value of type T.
    /// </summary>
    public interface IVariable<T> : IVariable
    {
        T Value { get; }
    }
}
