using TalmeVio.Model;

using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Wraps the comment of a SpreadsheetGear range; the comment may not exist yet.
    /// </summary>
    internal class Comment : TalmeVio.Model.IComment
    {
        SpreadsheetGear.IRange _range;

        internal Comment(SpreadsheetGear.IRange range)
        {
            _range = range;
        }

        /// <summary>
        /// Text within the comment.
        /// </summary>
        public string Text
        {
            get
            {
                // A range without a comment reads as an empty string, not null.
                if (_range.Comment != null)
                    return _range.Comment.Shape.TextFrame.Characters.Text;
               else
                    return "";
            }
            set
            {
                // Setting text on a range with no comment creates one; it is the only member here
                // that adds a comment.
                if (_range.Comment == null)
                    _range.AddComment(value);
                else
                    _range.Comment.Shape.TextFrame.Characters.Text = value;
            }
        }

        /// <summary>
        /// Gets a range of characters with a start index, and length.
        /// </summary>
        /// <param name="start">Start index.</param>
        /// <param name="length">Number of characters.</param>
        /// <returns>The characters, or null if there is no comment.</returns>
        public TalmeVio.Model.ICharacters GetCharacters(int start, int length)
        {
            // Returns null when there is no comment; unlike Text, this never creates one.
            if (_range.Comment != null)
                return new Characters(_range.Comment.Shape.TextFrame.GetCharacters(start, length));
            else
                return null;
        }

        /// <summary>
        /// True if comment resizes as text is added.
        /// </summary>
        public bool AutoSize
        {
            get
            {
                // Reads false when there is no comment.
                return _range.Comment == null ? false : _range.Comment.Shape.TextFrame.AutoSize;
            }
            set
            {
                // Setting AutoSize with no comment does nothing and does not create one.
                if (_range.Comment != null)
                    _range.Comment.Shape.TextFrame.AutoSize = value;
            }
        }
    }
}
