/*
 * Wraps a charting library title behind the model's Title API. Alignment, visibility, font,
 * colors, text, name and tag forward directly to the library title. Position is converted through
 * Chart.Convert to and from a RectangleF. Equality and hashing follow which library title is
 * wrapped.
 */
using System;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;

namespace TalmeVio.Excel.Model.Charting
{
    public class Title : TalmeVio.Model.Charting.Title
    {
        /// <summary>
        /// Wrapped title; set once in the constructor and used by every property.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.Title _title;

        internal Title(System.Windows.Forms.DataVisualization.Charting.Title title)
        {
            _title = title;
        }
        public override System.Drawing.ContentAlignment Alignment
        {
            get { return _title.Alignment; }
            set { _title.Alignment = value; }
        }
        public override System.Drawing.RectangleF Position
        {
            // Each read converts the library position into a new RectangleF; since that is a
            // struct, changing the returned value does not move the title until it is assigned
            // back.
            get { return Chart.Convert(_title.Position); }
            set { _title.Position = Chart.Convert(value); }
        }
        public override bool Visible
        {
            get { return _title.Visible; }
            set { _title.Visible = value; }
        }
        public override System.Drawing.Font Font
        {
            get { return _title.Font; }
            set { _title.Font = value; }
        }
        public override System.Drawing.Color ForeColor
        {
            get { return _title.ForeColor; }
            set { _title.ForeColor = value; }
        }
        public override System.Drawing.Color BackColor
        {
            get { return _title.BackColor; }
            set { _title.BackColor = value; }
        }
        public override string Text
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }
        public override string Name
        {
            get { return _title.Name; }
            set { _title.Name = value; }
        }
        public override object Tag
        {
            get { return _title.Tag; }
            set { _title.Tag = value; }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as Title;
            if ((object)p == null)
                return false;
            return (this._title) == (p._title);
        }
        public override bool Equals(TalmeVio.Model.Charting.Title o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a Title of another implementation throws
            // InvalidCastException.
            return (this._title) == (((Title)o)._title);
        }

        public override int GetHashCode()
        {
            return this._title.GetHashCode();
        }
        public static bool operator ==(Title a, Title b)
        {
            // The same instance, including both null, gives true; exactly one null gives false.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a._title == b._title;
        }

        public static bool operator !=(Title a, Title b)
        {
            return !(a == b);
        }
    }
}
