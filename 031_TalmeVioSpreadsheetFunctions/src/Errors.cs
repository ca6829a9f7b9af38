/*
 * Defines the short error codes a spreadsheet function returns in place of a value, and a test for
 * whether a returned string is one of them.
 */
namespace TalmeVio.SpreadsheetFunctions
{
    public static class Errors
    {
        public const string General = "#err!";
        public const string Argument = "#args!";
        public const string Connection = "#con!";
        public const string Member = "#mem!";
        public const string Query = "#query!";
        public const string QueryException = "#queryex!";
        public const string License = "#license!";
        public const string Authentication = "#auth!";

        /// <summary>
        /// Compares the whole string exactly and case-sensitively against each of the eight codes,
        /// so "#ERR!" or "#err! x" return false, and so does null.
        /// </summary>
        public static bool IsError(string s)
        {
            return  s == General ||
                    s == Argument ||
                    s == Connection ||
                    s == Member || 
                    s == Query || 
                    s == QueryException ||    
                    s == License || 
                    s == Authentication;
        }
    }
}
