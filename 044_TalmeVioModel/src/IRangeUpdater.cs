namespace TalmeVio.Model
{
    /// <summary>	Interface for range updater. </summary>
    public interface IRangeUpdater
    {
        /// <summary>
        /// Checks the container's range and updates it when it needs to change.
        /// </summary>
        void CheckAndUpdateRange(IRangeContainer oRange);
    }
}
