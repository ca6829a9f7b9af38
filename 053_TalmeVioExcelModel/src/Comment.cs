/*
 * Exposes the comment attached to an Excel range, which may not exist yet. Reads on a range
 * without a comment give defaults (empty text, null characters, AutoSize false), and only setting
 * Text creates one, so Text must be set before character formatting or AutoSize can have any
 * effect.
 */
using System;
using TalmeVio.Model;
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    internal class Comment : IComment
    {
        private Microsoft.Office.Interop.Excel.Range _range;
        public Comment(Microsoft.Office.Interop.Excel.Range range)
        {
            _range = range;
        }
        public string Text 
        { 
            get
            {
                // Missing for all three arguments reads the whole text without changing it.
                if (_range.Comment != null)
                    return _range.Comment.Text(System.Type.Missing, System.Type.Missing, System.Type.Missing);
                return "";
            }
            set
            {
                // A comment is created on demand so that setting text always has a target.
                if (_range.Comment == null)
                    _range.AddComment(System.Type.Missing);
                _range.Comment.Text(value, System.Type.Missing, System.Type.Missing);
            }
        }

        public ICharacters GetCharacters(int start, int length)
        {
            // Without a comment there is no text frame, so callers must handle the null return.
            if (_range.Comment != null)
            {
                return new  Characters(_range.Comment.Shape.TextFrame.Characters(start, length)); 
            }
            return null;
        }

        public bool AutoSize
        {
            get
            {
                return _range.Comment == null ? false : _range.Comment.Shape.TextFrame.AutoSize;
            }
            set
            {
                // Ignored silently when the range has no comment yet.
                if (_range.Comment != null)
                    _range.Comment.Shape.TextFrame.AutoSize = value;
            }
        }
    }
}
