/*
 * Holds settings for one row or column: a size, a visibility flag, a style string and a maximum
 * indent level. It has constructors for the common combinations and GetCopy to duplicate an
 * instance.
 */
using TalmeVio.Collections;

namespace TalmeVio.Web.Mvc.Model
{
    public class RowColumnInfo : ICopyClass<RowColumnInfo>
    {
        private float m_Size = default(float);
        private bool m_VisibilitySet = false;
        private string m_Style = null;

        /// <summary>
        /// Leaves the defaults: size 0, visibility flag false and style null.
        /// </summary>
        public RowColumnInfo()
        {
        }
        
        public RowColumnInfo(float Size, bool VisibilitySet)
        {
            this.m_Size = Size;
            this.m_VisibilitySet = VisibilitySet;
        }
        
        public RowColumnInfo(string Style)
        {
            this.m_Style = Style;
        }

        public RowColumnInfo(float Size, bool VisibilitySet, string Style)
        {
            this.m_Size = Size;
            this.m_VisibilitySet = VisibilitySet;
            this.m_Style = Style;
        }

        public float Size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }
        
        public bool VisibilitySet
        {
            get { return m_VisibilitySet; }
            set { m_VisibilitySet = value; }
        }

        public string Style
        {
            get { return m_Style; }
            set { m_Style = value; }
        }

        public int MaxIndentLevel { get; set; }

        /// <summary>
        /// Builds the copy through the three-argument constructor from Size, VisibilitySet and
        /// Style. The style string is shared by reference, which is harmless because strings are
        /// immutable.
        /// </summary>
        public RowColumnInfo GetCopy()
        {
            return new RowColumnInfo(this.Size, this.VisibilitySet, this.Style);
        }
    }
}
