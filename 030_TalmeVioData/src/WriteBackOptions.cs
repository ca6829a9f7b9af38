namespace TalmeVio.Data
{
    /// <summary>
    /// Options that can be passed a cube IDataReader to control/inlordanor writeback behaviour.
    /// </summary>
    public class WritebackOptions
    {
        /// <summary>
        /// If true, writebacks are batched (where possible).
        /// </summary>
        public bool UseBatches { get; set; }
    }
}
