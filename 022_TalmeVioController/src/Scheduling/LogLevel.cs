/*
 * Names four severities for scheduling log entries, from Success to Error.
 */
namespace TalmeVio.Controller.Scheduling
{
    public enum LogLevel { Success, Information, Warning, Error }
}
