namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Interface for clearing the cache of a data engine adapter
    /// </summary>
    public interface IClearDataEngineCacheProvider
    {
        /// <summary>
        /// Clears the data engine cache
        /// </summary>
        void ClearDataEngineCache();
    }
}
