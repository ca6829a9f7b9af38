/*
 * Exception for a failed query. Its message joins a description, the requesting cell and the query
 * text, separated by blank lines. The static helpers build the description strings that callers
 * pass in as Message.
 */
using System;
using TalmeVio.Data.AnalysisServices;


namespace TalmeVio.SpreadsheetFunctions
{
    internal class InvalidQueryException : Exception
    {
        private string m_UniqueName;
        private string m_CellAddress;

        /// <summary>
        /// Sets the message to GetFullMessage(...) + "\n\n" + Mdx. UniqueName is only stored for
        /// the property, because GetFullMessage does not put it in the text.
        /// </summary>
        public InvalidQueryException(string Message, String UniqueName, string CellAddress, string Mdx, Exception InnerException)
            : base(GetFullMessage(Message, UniqueName, CellAddress) + "\n\n" + Mdx, InnerException)
        {
            m_UniqueName = UniqueName;
            m_CellAddress = CellAddress;
        }


        /// <summary>
        /// With this form, UniqueName and CellAddress stay null and the message starts with the
        /// generic unknown-error text.
        /// </summary>
        public InvalidQueryException(string Mdx, Exception InnerException)
            : base(GetUnknownErrorMessage() + "\n\n" + Mdx, InnerException)
        {
    
        }

        public string UniqueName
        {
            get { return m_UniqueName; }
        }

        public string CellAddress
        {
            get { return m_CellAddress; }
        }

        /// <summary>
        /// For example, Message "Bad member" and CellAddress "Sheet1!B2" give "Bad member \n\nThe
        /// item was requested in Sheet1!B2".
        /// </summary>
        internal static string GetFullMessage(string Message, String UniqueName, string CellAddress)
        {
            return Message + " \n\nThe item was requested in " + CellAddress;
        }

        /// <summary>
        /// Each helper puts the name on its own line between the fixed phrases.
        /// </summary>
        internal static string GetInvalidHierarchyMessage(string Hierarchy)
        {
            return "The Hierarchy \n" + Hierarchy + " \ncould not be found in the cube.";
        }

        internal static string GetDuplicateHierarchyMessage(string Hierarchy)
        {
            return "The Hierarchy \n" + Hierarchy + " \nis specified multiple times.";
        }

        internal static string GetInvalidMemberMessage(string Member)
        {
            return "The Member \n" + Member + " \ncould not be found in the cube.";
        }

        internal static string GetUnknownErrorMessage()
        {
            return "An error occured while running a query.";
        }
    }
}
