using System;
using System.Text.RegularExpressions;

namespace TalmeVio.View.CubeComments
{
    public static class CubeCommentExtensions
    {     
        public const int MatchCount = 6;
        
        /// <summary>
        /// A match is either a prefix of the e-mail address or a prefix of any word in the name;
        /// both ignore case, and the search text is escaped so it is taken literally.
        /// </summary>
        public static bool Matches(string email, string name, string search)
        {
            // Best match, email address
            if (email.StartsWith(search, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            
            // Now check words in the user's name, so that a search matches the start of any word in it
            return Regex.IsMatch(name, $@"(^|\s){Regex.Escape(search)}", RegexOptions.IgnoreCase);
        }
    }
}
