namespace TalmeVio
{
    /// <summary>
    /// The shared store of sign-in tokens that data accessors read and refresh.
    /// </summary>
    public interface IWebAuthenticationCache
    {
        bool TryGetDorriliaToken(out string token);
        string DorriliaToken { get; set; }
        System.DateTimeOffset? DorriliaSessionEndsAt { get; set; }
    }
}
