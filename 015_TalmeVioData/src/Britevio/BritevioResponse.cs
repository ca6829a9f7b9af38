/*
 * Status and error fields shared by every response type that derives from Response.
 */
namespace TalmeVio.Data.Britevio
{
    internal class Response
    {
        public int result;
        public string error;
        public string message;
        public ErrorMessage[] errorMessages;
    }

    internal class ErrorMessage
    {
        public string message;
    }
}
