/*
 * Response shapes for refresh tasks: a task success flag, a flat request status with task id,
 * progress and current step, and a system status message. StatusResponse nests the same status
 * details, plus a tooltip, under requestStatus.
 */
namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class ProgressTaskResult
    {
        public bool successful;
    }

    // Wrapper class for system/progress response results
    public class RequestStatusResponse
    {
        public string taskId;
        public double progress;
        public string currentStep;
    }

    public class SystemStatusResponse
    {
        public string statusMessage;
    }


    [System.Diagnostics.DebuggerDisplay("{requestStatus.currentStep}")]
    public class StatusResponse
    {
        public StatusResponseInfo requestStatus;
    }


    [System.Diagnostics.DebuggerDisplay("{currentStep}")]
    public class StatusResponseInfo
    {
        public string tooltip { get; set; }
        public string currentStep { get; set; }
        public double progress { get; set; }
        public string taskId { get; set; }
    }
}
