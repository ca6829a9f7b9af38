/*
 * Prepares query text for display. MDX queries go through MdxFormatter; other languages, and null
 * or empty text, come back unchanged. Read-only queries are formatted only when formatWhenReadOnly
 * is set.
 */
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.ViewModels
{
    internal class QueryDisplayFormatter
    {
        internal QueryDisplayFormatter()
        { }

        public string FormatForDisplay(string query, string queryLanguage, bool formatWhenReadOnly, bool isReadOnly)
        {
            // A read-only query is left exactly as given unless formatWhenReadOnly is true.
            if (isReadOnly && !formatWhenReadOnly)
                return query;

            return FormatForDisplay(query, queryLanguage);
        }

        public string FormatForDisplay(string query, string queryLanguage)
        {
            if (string.IsNullOrEmpty(query))
                return query;

            // Exact, case-sensitive match, so "mdx" is not formatted.
            if (queryLanguage == "MDX")
            {
                var mdxFormatter = new MdxFormatter();
                return mdxFormatter.Format(query);
            }
            else
            {
                return query;
            }
        }
    }
}
