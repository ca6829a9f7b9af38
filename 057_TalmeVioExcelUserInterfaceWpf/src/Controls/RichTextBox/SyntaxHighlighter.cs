using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox
{
    /// <summary>
    /// The text formatter of a query editor's rich text box: the text goes in and out as plain text, and the query
    /// language's keywords are shown in blue.
    /// </summary>
    public class SyntaxHighlighter : ITextFormatter
    {
        static readonly string[] Sql = { "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "AS", "ORDER", "GROUP", "BY", "HAVING", "LIMIT", "ASC", "DESC", "JOIN", "ON" };

        readonly HashSet<string> _keywords;

        SyntaxHighlighter(IEnumerable<string> keywords)
        {
            _keywords = new HashSet<string>(Sql.Concat(keywords), System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Highlights Google BigQuery standard SQL in the box.</summary>
        public static void BigQuery(Xceed.Wpf.Toolkit.RichTextBox box)
        {
            box.TextFormatter = new SyntaxHighlighter(new[] { "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "UNION", "ALL", "DISTINCT", "WITH", "STRUCT", "ARRAY", "UNNEST", "QUALIFY", "EXCEPT", "OFFSET" });
        }

        /// <summary>Highlights Salesforce SOQL in the box.</summary>
        public static void SalesforceSoql(Xceed.Wpf.Toolkit.RichTextBox box)
        {
            box.TextFormatter = new SyntaxHighlighter(new[] { "TYPEOF", "WHEN", "THEN", "ELSE", "END", "WITH", "INCLUDES", "EXCLUDES", "USING", "SCOPE", "OFFSET", "NULLS", "FIRST", "LAST" });
        }

        public string GetText(FlowDocument document)
        {
            return new TextRange(document.ContentStart, document.ContentEnd).Text.TrimEnd('\r', '\n');
        }

        public void SetText(FlowDocument document, string text)
        {
            document.Blocks.Clear();
            var paragraph = new Paragraph();
            foreach (var token in Regex.Split(text ?? "", @"(\W)"))
            {
                var run = new Run(token);
                if (_keywords.Contains(token))
                    run.Foreground = Brushes.Blue;
                paragraph.Inlines.Add(run);
            }
            document.Blocks.Add(paragraph);
        }
    }
}
