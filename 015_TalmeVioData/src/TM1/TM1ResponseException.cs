using System;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// TM1-specific failure exception.
    /// Reasons for this type of exception commonly include things like
    /// not having the appropriate TM1 rights for something - is the user either a 
    /// Model or Cube Administrator?
    /// </summary>
    public class TM1ResponseException : Exception
    {
        /// <summary>
        /// Error body from the server; both public properties read from it.
        /// </summary>
        ErrorResponse _response;

        internal TM1ResponseException(string message, ErrorResponse response) : base(message) { _response = response; }

        internal TM1ResponseException(string message, ErrorResponse response, Exception innerException) : base(message, innerException) { _response = response; }

        /// <summary>
        /// Read through _response, so a null response makes this throw.
        /// </summary>
        public string ErrorCode { get { return _response.Code; } }

        public string ErrorMessage { get { return _response.Message; } }
    }
}
