namespace TalmeVio.Logging
{
    /// <summary>
    /// A timer for an incoming request, which records its outcome.
    /// </summary>
    public interface IRequestTimer : ITimer
    {
        bool Success { get; set; }

        string ResponseCode { get; set; }
    }
}
