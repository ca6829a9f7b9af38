namespace TalmeVio.Collections
{
    /// <summary>
    /// Tells when two keys of a dynamic collection are the same object and whether a key is still alive.
    /// </summary>
    public abstract class DynamicComparer<T>
    {
        public abstract bool AreEqual(T t1, T t2);

        public abstract bool IsValid(T t);
    }
}
