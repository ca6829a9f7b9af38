using TalmeVio.Repository;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    /// <summary>
    /// Reads the values of repository table rows as the table editors show them.
    /// </summary>
    public static class EditSQLTable
    {
        /// <summary>
        /// A flag column: "Y" (or "1", "true") is true; DBNull, null and anything else are false.
        /// </summary>
        public static bool IsTrue(object value)
        {
            return SerialisableObject.IsTrue(value as string);
        }

        /// <summary>
        /// An int column; DBNull and null give 0.
        /// </summary>
        public static int GetInt(object value)
        {
            return SQLRepositoryController.GetInt(value);
        }
    }
}
