namespace TalmeVio
{
    using System;
    using System.Linq;

    /// <summary>
    ///   Extensions for the Guid structure.
    /// </summary>
    public static class GuidExtensions
    {
        /// <summary>
        /// Converts a Guid to a Short string
        /// </summary>
        /// <param name="guid">The guid to convert.</param>
        /// <returns>A 31 character string representing the guid.</returns>
        public static String ToShortString(this System.Guid guid)
        {
            // The default "D" format yields 32 hex digits with hyphens; index 12 after removing
            // them is the version digit, so dropping it leaves 31 characters.
            String shortGuidWithHyphens = guid.ToString();
            String shortGuidWithoutHyphens = shortGuidWithHyphens
                .Replace("-", "");

            // remove the 13th Character as this is always 4 for Guids
            return String.Concat(shortGuidWithoutHyphens.Substring(0, 12), shortGuidWithoutHyphens.Substring(13));
        }
    }

}
