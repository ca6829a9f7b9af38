/*
 * Try-pattern lookups of connection strings and application settings by name.
 */
namespace TalmeVio.Model
{
    public interface IConnectionStringProvider
    {
        bool TryGetConnectionString(string name, out string connectionString);
        bool TryGetAppSetting(string name, out string value);
    }
}
