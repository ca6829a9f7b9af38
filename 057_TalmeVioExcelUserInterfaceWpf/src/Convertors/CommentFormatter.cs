/*
 * Builds a read-only flow document from a cube comment for a binding. Formats are sorted by start,
 * then the text is walked once with a cursor: each gap becomes a plain run and each format's
 * stretch a formatted run, so every character appears once and in order. FormattedRun maps the
 * GDI+ font style and colour onto WPF run properties. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.Excel.UserInterface.Wpf.Convertors
{
    /// <summary>
    /// Turns a cube comment (its text and the formats laid over character ranges of it) into a flow document for the
    /// rich text editor: one paragraph, one run per stretch of text with the same format.
    /// </summary>
    public class CommentFormatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var comment = value as CubeComment;
            var paragraph = new Paragraph();
            string text = comment?.Text ?? "";
            // A null comment gives one empty paragraph.
            var formats = comment == null ? new CubeCommentFormat[0] : comment.Formats.OrderBy(f => f.Start).ToArray();

            int pos = 0;
            foreach (CubeCommentFormat format in formats)
            {
                // Clips the format to the text and to what is already emitted, so overlapping
                // formats never repeat text. With 10 characters, formats (2,4) then (4,4) give
                // plain 0–2, formatted 2–6, then formatted 6–8.
                int start = Math.Max(pos, Math.Min(format.Start, text.Length));
                int end = Math.Min(text.Length, format.Start + format.Length);
                if (start > pos)
                    paragraph.Inlines.Add(new Run(text.Substring(pos, start - pos)));
                if (end > start)
                    paragraph.Inlines.Add(FormattedRun(text.Substring(start, end - start), format));
                // Max keeps the cursor from moving back when a format lies wholly inside an
                // earlier one.
                pos = Math.Max(pos, end);
            }
            if (pos < text.Length)
                paragraph.Inlines.Add(new Run(text.Substring(pos)));

            var doc = new FlowDocument();
            doc.Blocks.Add(paragraph);
            return doc;
        }

        private static Run FormattedRun(string text, CubeCommentFormat format)
        {
            var run = new Run(text);
            if (!string.IsNullOrEmpty(format.FontName))
                run.FontFamily = new FontFamily(format.FontName);
            // Sizes are in points and WPF uses 1/96-inch units, so 12 pt becomes 16.
            if (format.FontSize > 0)
                run.FontSize = format.FontSize * 96.0 / 72.0;
            if (format.FontStyle.HasFlag(System.Drawing.FontStyle.Bold))
                run.FontWeight = FontWeights.Bold;
            if (format.FontStyle.HasFlag(System.Drawing.FontStyle.Italic))
                run.FontStyle = FontStyles.Italic;
            if (format.FontStyle.HasFlag(System.Drawing.FontStyle.Underline))
                run.TextDecorations = TextDecorations.Underline;
            if (format.FontStyle.HasFlag(System.Drawing.FontStyle.Strikeout))
                run.TextDecorations = TextDecorations.Strikethrough;
            if (!format.Colour.IsEmpty)
                run.Foreground = new SolidColorBrush(Color.FromArgb(format.Colour.A, format.Colour.R, format.Colour.G, format.Colour.B));
            return run;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
