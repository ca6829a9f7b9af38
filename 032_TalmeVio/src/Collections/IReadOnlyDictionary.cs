namespace TalmeVio.Collections
{
    /// <summary>
    /// Values looked up by key and only read, such as the fields of a posted web form; a missing key
    /// gives whatever the implementation returns for it (the form wrappers give null).
    /// </summary>
    public interface IReadOnlyDictionary<TKey, TValue>
    {
        TValue this[TKey key] { get; }
    }
}
