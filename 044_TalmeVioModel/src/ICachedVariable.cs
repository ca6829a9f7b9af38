namespace TalmeVio
{
    /// <summary>
    /// A variable that caches its value until the cache is cleared.
    /// </summary>
    public interface ICachedVariable
    {
        void ClearCache();
    }
}
