using System;
using System.Diagnostics;

namespace TalmeVio.Logging
{
    /// <summary>
    /// Timer for an incoming request; the outcome is kept as tags of the Activity.
    /// </summary>
    public class RequestTimer : Timer, IRequestTimer
    {
        public RequestTimer(IDisposable operation, Activity activity) : base(operation, activity)
        {
            Success = true;
        }

        public bool Success
        {
            get => GetTag("success") != bool.FalseString;
            set => SetTag("success", value.ToString());
        }

        public string ResponseCode { get => GetTag("responseCode"); set => SetTag("responseCode", value); }
    }
}
