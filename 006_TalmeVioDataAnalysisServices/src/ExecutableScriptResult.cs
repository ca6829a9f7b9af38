namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// One item of what running an executable script gives back: its status, a message for the user, or a file to save.
    /// </summary>
    public abstract class ExecutableScriptResult
    {
        public class Status : ExecutableScriptResult
        {
            public bool Success { get; set; }
        }

        public class Message : ExecutableScriptResult
        {
            public string MessageText { get; set; }
        }

        public class File : ExecutableScriptResult
        {
            public string Name { get; set; }

            public byte[] Content { get; set; }
        }
    }
}
