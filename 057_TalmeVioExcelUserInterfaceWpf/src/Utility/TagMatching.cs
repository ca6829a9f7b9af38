using System;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    /// <summary>
    /// Matching of typed text against the tags offered after an '@' in the comment editor.
    /// </summary>
    public static class TagMatching
    {
        /// <summary>
        /// True when the typed text is empty or begins the tag's name or caption (case ignored).
        /// </summary>
        public static bool Matches(this string name, string caption, string typed)
        {
            return string.IsNullOrEmpty(typed)
                || (name?.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (caption?.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase) ?? false);
        }
    }
}
