using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// The cube comments screen; here its helper that shows a comment in a rich text box.
    /// </summary>
    public partial class CubeCommentsForm
    {
        /// <summary>
        /// Puts the comment's text in the box and applies each of its format runs (font, size,
        /// style, colour) to the characters the run covers.
        /// </summary>
        public static void FormatComment(CubeComment comment, RichTextBox box)
        {
            string text = comment.Text ?? string.Empty;
            box.Text = text;
            foreach (CubeCommentFormat cf in comment.Formats)
            {
                if (cf.Start >= text.Length)
                {
                    continue;
                }
                box.Select(cf.Start, Math.Min(text.Length - cf.Start, cf.Length));
                box.SelectionFont = new Font(cf.FontName, cf.FontSize, cf.FontStyle);
                if (cf.Colour != Color.Empty)
                {
                    box.SelectionColor = cf.Colour;
                }
            }
            box.Select(0, 0);
        }
    }
}
