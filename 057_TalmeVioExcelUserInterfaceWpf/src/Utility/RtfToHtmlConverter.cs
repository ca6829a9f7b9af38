/*
 * Turns a rich text box's FlowDocument into an HTML fragment with no html or body wrapper.
 * ConvertToHtmlWithImages walks the top-level blocks. AppendBlock and AppendInline recurse through
 * lists, sections, hyperlinks and spans, and pass one StringBuilder down the tree. Style turns
 * each run's formatting into inline CSS, and AppendImage writes images. Element types that neither
 * switch names are skipped without output.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    /// <summary>
    /// Writes the content of a WPF rich text box as HTML: paragraphs, runs with their font, size, weight, style,
    /// decorations and colour, line breaks, hyperlinks and lists; images are embedded as PNG data URIs.
    /// </summary>
    public static class RtfToHtmlConverter
    {
        public static string ConvertToHtmlWithImages(RichTextBox richTextBox)
        {
            var html = new StringBuilder();
            foreach (Block block in richTextBox.Document.Blocks)
                AppendBlock(html, block);
            return html.ToString();
        }

        private static void AppendBlock(StringBuilder html, Block block)
        {
            switch (block)
            {
                case Paragraph p:
                    // Zero margin keeps the browser's default paragraph spacing from appearing
                    // between lines.
                    html.Append("<p style=\"margin:0\">");
                    foreach (Inline inline in p.Inlines)
                        AppendInline(html, inline);
                    html.Append("</p>");
                    break;
                case List list:
                    // Only Decimal markers give an ordered list; every other marker style becomes
                    // a bulleted list.
                    string tag = list.MarkerStyle == TextMarkerStyle.Decimal ? "ol" : "ul";
                    html.Append('<').Append(tag).Append('>');
                    foreach (ListItem item in list.ListItems)
                    {
                        html.Append("<li>");
                        foreach (Block b in item.Blocks)
                            AppendBlock(html, b);
                        html.Append("</li>");
                    }
                    html.Append("</").Append(tag).Append('>');
                    break;
                case Section section:
                    foreach (Block b in section.Blocks)
                        AppendBlock(html, b);
                    break;
                case BlockUIContainer container:
                    // A child that is not an Image casts to null, which AppendImage ignores.
                    AppendImage(html, container.Child as Image);
                    break;
            }
        }

        private static void AppendInline(StringBuilder html, Inline inline)
        {
            switch (inline)
            {
                case Run run:
                    // The text is HTML-encoded before newlines become <br/>, so the inserted tags
                    // are not themselves encoded.
                    html.Append("<span style=\"").Append(Style(run)).Append("\">")
                        .Append(WebUtility.HtmlEncode(run.Text).Replace("\n", "<br/>")).Append("</span>");
                    break;
                case LineBreak _:
                    html.Append("<br/>");
                    break;
                case Hyperlink link:
                    // A null NavigateUri gives an empty href.
                    html.Append("<a href=\"").Append(WebUtility.HtmlEncode(link.NavigateUri?.ToString() ?? "")).Append("\">");
                    foreach (Inline child in link.Inlines)
                        AppendInline(html, child);
                    html.Append("</a>");
                    break;
                // Hyperlink derives from Span, so its case must stay above this one or links would
                // lose their anchor tag.
                case Span span:
                    foreach (Inline child in span.Inlines)
                        AppendInline(html, child);
                    break;
                case InlineUIContainer container:
                    AppendImage(html, container.Child as Image);
                    break;
            }
        }

        private static string Style(TextElement e)
        {
            var style = new StringBuilder();
            style.Append("font-family:").Append(e.FontFamily.Source).Append(';');
            // WPF sizes are in device-independent pixels at 96 per inch, and CSS points are 72 per
            // inch: 16 becomes "12pt" and 14 becomes "10.5pt". The invariant culture keeps the
            // decimal point whatever the locale.
            style.Append("font-size:").Append((e.FontSize * 72.0 / 96.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append("pt;");
            if (e.FontWeight == FontWeights.Bold)
                style.Append("font-weight:bold;");
            if (e.FontStyle == FontStyles.Italic)
                style.Append("font-style:italic;");
            // Only the first decoration is read: strikethrough gives line-through, and any other
            // location gives underline.
            if (e is Inline inline && inline.TextDecorations != null && inline.TextDecorations.Count > 0)
                style.Append("text-decoration:").Append(inline.TextDecorations[0].Location == TextDecorationLocation.Strikethrough ? "line-through" : "underline").Append(';');
            // Only solid brushes give a colour, written as RGB hex with alpha dropped: (255, 128,
            // 0) gives #FF8000.
            if (e.Foreground is SolidColorBrush fore)
                style.Append("color:#").Append(fore.Color.R.ToString("X2")).Append(fore.Color.G.ToString("X2")).Append(fore.Color.B.ToString("X2")).Append(';');
            if (e.Background is SolidColorBrush back)
                style.Append("background-color:#").Append(back.Color.R.ToString("X2")).Append(back.Color.G.ToString("X2")).Append(back.Color.B.ToString("X2")).Append(';');
            return style.ToString();
        }

        private static void AppendImage(StringBuilder html, Image image)
        {
            // Nothing is written when there is no image or its source is not a BitmapSource.
            if (!(image?.Source is BitmapSource source))
                return;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                html.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(ms.ToArray())).Append('"');
                // A NaN width means no width was set, so the attribute is left out; otherwise it
                // is truncated, so 120.7 gives 120.
                if (!double.IsNaN(image.Width))
                    html.Append(" width=\"").Append((int)image.Width).Append('"');
                if (!double.IsNaN(image.Height))
                    html.Append(" height=\"").Append((int)image.Height).Append('"');
                html.Append("/>");
            }
        }
    }
}
