using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Treeview
{
    /// <summary>
    /// Sets the way text should be searched for in the <see cref="TextHighlighter.HighlightText"/>.
    /// </summary>
    public enum SearchStringTypes
    {
        /// <summary>
        /// Search for the whole string.
        /// </summary>
        WholeString,
        /// <summary>
        /// Search for the start of the string.
        /// </summary>
        Prefix,
        /// <summary>
        /// Search for the end of the string.
        /// </summary>
        Suffix = 3,
        /// <summary>
        /// Search for the first match of the text read as a regular expression.
        /// </summary>
        RegularExpression
    }

    /// <summary>
    /// Simple text highlighter for <see cref="TreeView"/> nodes.
    /// </summary>
    public class TextHighlighter
    {
        /// <summary>
        /// Treeview.
        /// </summary>
        readonly TreeView _tv;

        /// <summary>
        /// <c>true</c> if the control hooks events; <c>false</c> otherwise.
        /// </summary>
        bool _isConnected;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextHighlighter"/> class
        /// with <paramref name="tv"/> as a parent control.
        /// </summary>
        /// <param name="tv">A <see cref="TreeView"/> component</param>
        public TextHighlighter(TreeView tv)
        {
            // These setters call HighlightChanged before _tv is assigned. Its null check skips
            // invalidation at that point. HighlightForeColor stays Empty, so by default only the
            // background marks a match.
            Compare = System.StringComparison.CurrentCultureIgnoreCase;
            HighlightBackColor = Color.FromArgb(253, 251, 172);

            _tv = tv;
        }

        /// <summary>
        /// OwnerDrawText makes the tree raise DrawNode for node text. The flag keeps the handlers
        /// from being subscribed twice.
        /// </summary>
        void Connect()
        {
            if (!_isConnected)
            {
                _tv.DrawMode = TreeViewDrawMode.OwnerDrawText;
                _tv.DrawNode += _tv_DrawNode;
                _tv.AfterExpand += _tv_AfterExpand;
                _isConnected = true;
            }
        }

        /// <summary>
        /// Restores normal drawing so the tree no longer needs DrawNode once the highlight text is
        /// empty.
        /// </summary>
        void Disconnect()
        {
            if (_isConnected)
            {
                _tv.DrawMode = TreeViewDrawMode.Normal;
                _tv.DrawNode -= _tv_DrawNode;
                _tv.AfterExpand -= _tv_AfterExpand;
                _isConnected = false;
            }
        }

        private void _tv_AfterExpand(object sender, TreeViewEventArgs e)
        {
            _tv.Invalidate();
        }

        static readonly StringFormat _sf;

        /// <summary>
        /// Initializes the <see cref="TextHighlighter"/> class.
        /// </summary>
        static TextHighlighter()
        {
            // Typographic format with trailing spaces measured, so a prefix such as "Sales " keeps
            // its space width. Without it the highlight would start too far left.
            _sf = new StringFormat(StringFormat.GenericTypographic);
            _sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            _sf.Alignment = StringAlignment.Near;
            _sf.LineAlignment = StringAlignment.Near;
        }

        /// <summary>
        /// Handles the <see cref="TreeView.DrawNode"/> event.
        /// </summary>
        /// <param name="sender">the object that raised the event</param>
        /// <param name="e">event data contaning information about the draw operation</param>
        private void _tv_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            var nodeText = e.Node.Text;
            // Suffix takes the last match and every other type takes the first; -1 means no match
            // or no highlight text. For example, "Sales Total" with "tot" under the default
            // ignore-case comparison gives 6.
            var index = string.IsNullOrEmpty(HighlightText) ? -1 :
                        SearchType == SearchStringTypes.Suffix ? nodeText.LastIndexOf(HighlightText, Compare) : nodeText.IndexOf(HighlightText, Compare);
            var length = HighlightText?.Length ?? 0;
            if (SearchType == SearchStringTypes.RegularExpression && !string.IsNullOrEmpty(HighlightText))
            {
                index = -1;
                // A filter that is no valid expression (e.g. a lone "(") highlights nothing.
                try
                {
                    var match = Regex.Match(nodeText, HighlightText, Compare.ToString().EndsWith("IgnoreCase") ? RegexOptions.IgnoreCase : RegexOptions.None);
                    index = match.Success && match.Length > 0 ? match.Index : -1;
                    length = match.Length;
                }
                catch (ArgumentException) { }
            }

            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            var selected = (e.State & TreeNodeStates.Selected) != 0;
            if (selected)
                e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
            using (var forw = new SolidBrush(selected ? SystemColors.HighlightText : _tv.ForeColor))
            {
                string start, mid, end;
                SizeF sb, sm;
                if (index == -1)
                {
                    end = null;
                    mid = null;
                    start = null;
                    sb = sm = SizeF.Empty;
                }
                else
                {
                    // For "Sales Total" and "Tot": start is "Sales ", mid is "Tot" and end is
                    // "al". sm holds the width of start and sb the width of mid.
                    start = nodeText.Substring(0, index);
                    mid = nodeText.Substring(index, length);
                    end = nodeText.Substring(index + length);
                    sm = e.Graphics.MeasureString(start, _tv.Font, Point.Empty, _sf);
                    sb = e.Graphics.MeasureString(mid, _tv.Font, Point.Empty, _sf);
                }

                // The background is filled before any text is drawn so the text sits on top. An
                // Empty back colour skips the fill.
                if (index != -1 && HighlightBackColor != Color.Empty)
                {
                    using (var backBrush = new SolidBrush(HighlightBackColor))
                        e.Graphics.FillRectangle(backBrush, e.Bounds.Left + sm.Width, e.Bounds.Top, sb.Width, e.Bounds.Height);
                }

                // With no highlight fore colour the text is drawn in one call at the node
                // position.
                if (index == -1 || HighlightForeColor == Color.Empty)
                {
                    e.Graphics.DrawString(nodeText, _tv.Font, forw, e.Bounds.Location, _sf);
                }
                else
                {
                    // The pieces are drawn left to right, each starting where the measured width
                    // of the previous one ends.
                    var p = new PointF(e.Bounds.Left, e.Bounds.Top);

                    if (!string.IsNullOrEmpty(start))
                    {
                        e.Graphics.DrawString(start, _tv.Font, forw, p, _sf);
                        p = new PointF(p.X + sm.Width, p.Y);
                    }

                    if (!string.IsNullOrEmpty(mid))
                    {
                        using (var foreBrush = new SolidBrush(HighlightForeColor))
                            e.Graphics.DrawString(mid, _tv.Font, foreBrush, p, _sf);
                        p = new PointF(p.X + sb.Width, p.Y);
                    }

                    if (!string.IsNullOrEmpty(end))
                    {
                        e.Graphics.DrawString(end, _tv.Font, forw, p, _sf);
                    }
                }
            }
        }

        bool _suspended = false;

        /// <summary>
        /// Stops the <see cref="TextHighlighter"/> from reacting
        /// to changes in its properties. Call <see cref="ResumeLayout()"/> enable the highlighter.
        /// </summary>
        /// <seealso cref="ResumeLayout()"/>
        public void SuspendLayout()
        {
            _suspended = true;
        }

        /// <summary>
        /// Resumes the <see cref="TextHighlighter"/>.
        /// </summary>
        /// <remarks>Call after <see cref="SuspendLayout"/>.</remarks>
        public void ResumeLayout()
        {
            // Invalidates once to show any property changes made while suspended.
            _suspended = false;
            HighlightChanged();
        }

        /// <summary>
        /// String to highlight.
        /// </summary>
        public string HighlightText { get { return _highlightText; } set { _highlightText = value; if (string.IsNullOrEmpty(HighlightText)) Disconnect(); else Connect(); HighlightChanged(); } }
        /// <summary>
        /// How the <see cref="HighlightText"/> should be searched for.
        /// </summary>
        public SearchStringTypes SearchType { get { return _searchType; } set { _searchType = value; HighlightChanged(); } }
        /// <summary>
        /// How the <see cref="HighlightText"/> should be compared.
        /// </summary>
        public StringComparison Compare { get { return _compare; } set { _compare = value; HighlightChanged(); } }
        /// <summary>
        /// Highlighted text color.
        /// </summary>
        public Color HighlightForeColor { get { return _highlightForeColor; } set { _highlightForeColor = value; HighlightChanged(); } }
        /// <summary>
        /// Highlighted text background color.
        /// </summary>
        public Color HighlightBackColor { get { return _highlightBackColor; } set { _highlightBackColor = value; HighlightChanged(); } }
        /// <summary>
        /// String to highlight.
        /// </summary>
        private string _highlightText;
        SearchStringTypes _searchType;
        StringComparison _compare;
        Color _highlightForeColor;
        Color _highlightBackColor;

        /// <summary>
        /// Repaints only when not suspended and a tree is attached.
        /// </summary>
        void HighlightChanged()
        {
            if (!_suspended && _tv != null)
                _tv.Invalidate();
        }
    }
}
