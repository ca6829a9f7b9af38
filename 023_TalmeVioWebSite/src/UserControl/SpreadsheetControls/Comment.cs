/*
 * Turns a spreadsheet cell comment into an HTML fragment held in HtmlJavaScript, which other code
 * reads. The constructors take the text either from the sheet's GridComments entry for the cell,
 * formatted through FormatComment, or from the cell's own comment shape, and wrap it in a span.
 * Setting Xml instead rebuilds HtmlJavaScript from Excel-style rich text markup as a double-quoted
 * JavaScript string literal, so whichever of the two runs last decides the output. JSPoint and
 * ResolveCell let a comment placed by client coordinates be mapped back onto a sheet cell once.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

using SpreadsheetGear;
using Color = System.Drawing.Color;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class Comment
	{
        /// <summary>
        /// Raw markup last assigned through Xml, kept only for the getter; the parsed result goes
        /// to m_HtmlJavaScript.
        /// </summary>
        private string m_Xml = null;

        /// <summary>
        /// Column and row of the comment's cell, -1 until a constructor or ResolveCell sets them;
        /// CompareTo orders by these.
        /// </summary>
        public int X = -1;
        public int Y = -1;

		public int CellIndex;
		public bool IsDuplicate;
		private Point m_JSPoint;
		/// <summary>
		/// Starts true, so ResolveCell does nothing until JSPoint has been assigned at least once.
		/// </summary>
		private bool m_IsCellResolved = true;

		

		/// <summary>
		/// Both branches format for JavaScript, so line breaks become &lt;br /&gt; and angle
		/// brackets are entity-escaped before the result is wrapped in a span.
		/// </summary>
		public Comment( IRange cell, TalmeVio.Web.Mvc.Model.WebSheet sheet, Point cellLocation )
		{
            X = cell.Column;
            Y = cell.Row;
            string comment = "";
            // A GridComments entry for the location takes precedence; only when there is none is
            // the cell's own comment shape text read.
            if (sheet.GridComments.ContainsKey(cellLocation) )
            {
                comment = FormatComment(sheet.GridComments[cellLocation], true);
            }
            else
            {
                comment = FixCommentForJs( cell.Comment.Shape.TextFrame.Characters.Text );
            }

            m_HtmlJavaScript = "<span>" + comment + "</span>";
		}

        /// <summary>
        /// Looks up the WebSheet by the cell's worksheet name and uses (column, row) as the
        /// GridComments key, the same pair stored in X and Y.
        /// </summary>
        public Comment(TalmeVio.Web.Mvc.Model.WebBook book, IRange cell)
            : this( cell, book.WebSheets[cell.Worksheet.Name], new Point( cell.Column, cell.Row ) )
        {
        }

        /// <summary>
        /// Returns the stored Html as-is only when it is non-empty and the output is not for
        /// JavaScript; in every other case the markup is rebuilt from Text and Formats, escaped for
        /// the chosen target.
        /// </summary>
        public static string FormatComment(TalmeVio.Model.CubeComments.CubeComment gridComment, bool forJavascript)
        {
            if (!String.IsNullOrEmpty(gridComment.Html) && !forJavascript)
            {
                return gridComment.Html;
            }

            else
            {
                // Each format run becomes one span whose style carries that run's font attributes
                // and whose content is that run's slice of Text, so text not covered by any run is
                // not output.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                string commentText = gridComment.Text;
                foreach (TalmeVio.Model.CubeComments.CubeCommentFormat cf in gridComment.Formats)
                {
                    sb.Append("<span style=\"");
                    if ((cf.FontStyle & System.Drawing.FontStyle.Bold) == System.Drawing.FontStyle.Bold)
                    {
                        sb.Append("font-weight:bold;");
                    }

                    if ((cf.FontStyle & System.Drawing.FontStyle.Italic) == System.Drawing.FontStyle.Italic)
                    {
                        sb.Append("font-style:italic;");
                    }

                    if ((cf.FontStyle & System.Drawing.FontStyle.Underline) == System.Drawing.FontStyle.Underline)
                    {
                        sb.Append("text-decoration:underline;");
                    }

                    if ((cf.FontStyle & System.Drawing.FontStyle.Strikeout) == System.Drawing.FontStyle.Strikeout)
                    {
                        sb.Append("text-decoration:line-through;");
                    }

                    sb.Append("font-family:" + View.CssWriter.QuoteFontName( cf.FontName ) + ";");
                    sb.Append("font-size:" + cf.FontSize.ToString() + "pt;");
                    // An empty colour writes no color declaration, leaving the span to inherit its
                    // colour.
                    if (cf.Colour != Color.Empty)
                    {
                        sb.Append("color:" + System.Drawing.ColorTranslator.ToHtml(cf.Colour) + ";");
                    }


                    sb.Append("\">");
                    // A run starting at or past the end of the text still writes an empty span.
                    // For Text "Hello world" (length 11), Start 6 and Length 10 give chCount =
                    // min(11 - 6, 10) = 5, so the slice is "world".
                    if (cf.Start < commentText.Length)
                    {
                        int chCount = Math.Min(commentText.Length - cf.Start, cf.Length);
                        string text = commentText.Substring(cf.Start, chCount);
                        text = forJavascript ? FixCommentForJs(text) : FixCommentForHtml(text);

                        sb.Append(text);
                    }

                    sb.Append("</span>");
                }

                return sb.ToString();
            }
        }

        public string Xml
        {
            get { return m_Xml; }
            set
            {
                m_Xml = value;

                // Wrapping the fragment in a root that declares the x and html prefixes lets
                // prefixed Excel markup parse as one well-formed document; elements below are
                // matched by LocalName, so prefixes do not matter.
                string xml = "<root xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:html=\"http://www.w3.org/TR/REC-html40\">" + this.Xml + "</root>";

                // Run this over an XmlReader and construct an HTML string from the results.
                StringBuilder sb = new StringBuilder();

                using (StringReader input = new StringReader(xml))
                {
                    XmlReaderSettings settings = TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultReadSettings();

                    using (XmlReader reader = XmlReader.Create(input, settings))
                    {
                        // Positions the reader on the wrapper root; each Read then walks its
                        // descendants in document order.
                        reader.MoveToContent();

                        bool IsBold = false;
                        bool IsItalic = false;

                        // The whole result is a double-quoted JavaScript string, so the inner
                        // quotes written by AppendOpenSpan and for text are backslash-escaped.
                        sb.Append("\"");

                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    switch (reader.LocalName)
                                    {
                                        case "B":
                                            IsBold = reader.IsStartElement();
                                            break;

                                        case "I":
                                            IsItalic = reader.IsStartElement();
                                            break;

                                        case "Font":
                                            if (reader.IsStartElement())
                                            {
                                                AppendOpenSpan(sb, reader, IsBold, IsItalic);
                                            }
                                            else
                                            {
                                                sb.Append("</span>");
                                            }
                                            break;
                                    }
                                    break;

                                case XmlNodeType.EndElement:
                                    switch (reader.LocalName)
                                    {
                                        case "B":
                                            IsBold = reader.IsStartElement();
                                            break;

                                        case "I":
                                            IsItalic = reader.IsStartElement();
                                            break;

                                        case "Font":
                                            if (reader.IsStartElement())
                                            {
                                                AppendOpenSpan(sb, reader, IsBold, IsItalic);
                                            }
                                            else
                                            {
                                                sb.Append("</span>");
                                            }
                                            break;
                                    }
                                    break;

                                case XmlNodeType.Text:
                                    // Text is escaped for JavaScript and then double quotes are
                                    // escaped, e.g. Say "hi" becomes Say \"hi\", so it cannot end
                                    // the surrounding string literal.
                                    sb.Append(FixCommentForJs(reader.Value).Replace("\"", "\\\""));
                                    break;
                            }
                        }
                    }
                }

                sb.Append("\"");

                m_HtmlJavaScript = sb.ToString();
            }
        }

        /// <summary>
        /// Puts a span element start onto the StringBuilder from the font information in the reader
        /// </summary>
        /// <param name="sb">The StringBuilder</param>
        /// <param name="reader">The XmlReader providing the font information from the Excel text element</param>
        /// <param name="IsBold">If true, the next bit of text is supposed to be bold</param>
        /// <param name="IsItalic">If true, the next bit of text is supposed to be italic</param>
        private void AppendOpenSpan(StringBuilder sb, XmlReader reader, bool IsBold, bool IsItalic)
        {
            // The style quotes are written as \" because this span sits inside the JavaScript
            // string literal built by the Xml setter.
            sb.Append("<span style=\\\"");
            if (IsBold) sb.Append("font-weight:bold;");
            if (IsItalic) sb.Append("font-style:italic;");

            // MoveToAttribute walks every attribute of the Font element; names other than Face,
            // Size and Color are ignored.
            for (int i = 0; i < reader.AttributeCount; i++)
            {
                reader.MoveToAttribute(i);

                switch (reader.LocalName)
                {
                    case "Face":
                        sb.Append("font-family:");
                        sb.Append(View.CssWriter.QuoteFontName( reader.Value ));
                        sb.Append(";");
                        break;

                    case "Size":
                        // The size value is HTML-encoded, escaped for JavaScript and given a pt
                        // unit, e.g. "10" becomes "font-size:10pt;".
                        sb.Append("font-size:");
                        sb.Append(FixCommentForJs(System.Net.WebUtility.HtmlEncode(reader.Value)));
                        sb.Append("pt");
                        sb.Append(";");
                        break;

                    case "Color":
                        sb.Append("color:");
                        sb.Append(FixCommentForJs(System.Net.WebUtility.HtmlEncode(reader.Value)));
                        sb.Append(";");
                        break;
                }
            }
            sb.Append("\\\">");
        }

		private static string FixCommentForHtml( string Comment )
        {
            // Encodes the text for HTML and then turns each newline into a line break, e.g.
            // "a<b\nc" becomes "a&lt;b<br />c".
            string result = System.Net.WebUtility.HtmlEncode(Comment).Replace("\n", "<br />");

            return result;
        }

		/// <summary>
		/// Cleans up the comment in all sorts of ways - CRLF particularly
		/// </summary>
		private static string FixCommentForJs( string Comment )
		{
            // The pattern matches a single backslash, CR, LF, < or >, and each match is replaced
            // one character at a time, e.g. "a\r\nb<c" becomes "a<br />b&lt;c".
            Comment = Regex.Replace(Comment, "[\\\\\r\n<>]", new MatchEvaluator(ReplaceCommentChar));

            return Comment;
		}

		private static string ReplaceCommentChar(Match match)
        {
            // Backslashes are doubled for JavaScript strings, CR is dropped so CRLF yields a
            // single <br />, and angle brackets become entities; the final empty return is reached
            // only for characters the pattern never matches.
            switch (match.Value)
            {
                case @"\": return @"\\";
                case "\r": return "";
                case "\n": return "<br />";
                case "<": return "&lt;";
                case ">": return "&gt;";
            }
            return "";
        }

		public Point JSPoint
		{
			get { return m_JSPoint; }
			// Assigning a client point marks the cell unresolved, so the next ResolveCell call
			// converts it into X and Y.
			set
			{
				m_IsCellResolved = false;
				m_JSPoint = value;
			}
		}

		/// <summary>
		/// Returns true only when it actually converted JSPoint through the sheet; once resolved,
		/// further calls return false until JSPoint is set again.
		/// </summary>
		public bool ResolveCell( TalmeVio.Web.Mvc.Model.WebSheet WSheet )
		{
			if ( !m_IsCellResolved )
			{
				Point Cell = WSheet.JSPointToSheetPoint( JSPoint );
                X = Cell.X;
                Y = Cell.Y;
				m_IsCellResolved = true;
				return true;
			}
			return false;
		}

        /// <summary>
        /// Filled by either constructor or by the Xml setter, whichever ran last.
        /// </summary>
        protected string m_HtmlJavaScript;
        public string HtmlJavaScript { get { return m_HtmlJavaScript; } }


		/// <summary>
		/// Orders by column and then row: X 3 against X 5 gives -2, and equal columns fall through
		/// to Y - cc.Y.
		/// </summary>
		public int CompareTo( Comment cc )
		{
			int tst = X - cc.X;
			if ( tst != 0 ) return tst;
			return Y - cc.Y;
		}
	}
}
