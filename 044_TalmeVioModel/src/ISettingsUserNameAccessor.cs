using TalmeVio.Data;

namespace TalmeVio.Model
{
    /// <summary>	Gets and sets the stored user name for a connection. </summary>
    public interface ISettingsUserNameAccessor
    {
        /// <summary>
        /// Reads or stores the user name saved for the given connection.
        /// </summary>
        string this[IConnection conn] { get; set; }
    }
}
