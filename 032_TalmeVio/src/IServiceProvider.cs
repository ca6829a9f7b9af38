namespace TalmeVio
{
    /// <summary>
    /// Resolves registered services by type, optionally by registration name: <see cref="ServiceProvider"/> and its lifetime scopes.
    /// </summary>
    public interface IServiceProvider
    {
        T GetInstance<T>();

        T GetInstance<T>(string name);
    }
}
