namespace TalmeVio.Features
{
    /// <summary>
    /// One kind of context (licence, user, environment) that flags are evaluated for.
    /// </summary>
    public interface ILaunchDarklyContext
    {
        string Key { get; set; }
    }
}
