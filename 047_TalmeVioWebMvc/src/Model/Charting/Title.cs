/*
 * Wraps a System.Web.UI.DataVisualization.Charting title for the TalmeVio chart model. Alignment,
 * visibility, font, colours, text, name and tag go straight through to it. Position is converted
 * each way with Chart.Convert between the model's RectangleF and the wrapped title's position.
 * Equality and hashing follow the wrapped title.
 */
using System.Drawing;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	public class Title : TalmeVio.Model.Charting.Title
	{
		internal readonly MSC.Title _title;

		/// <summary>
		/// Internal, so only this assembly wraps titles, such as TitleCollection on Add or on first
		/// indexer access.
		/// </summary>
		internal Title(MSC.Title title)
		{
			_title = title;
		}

		public override ContentAlignment Alignment
		{
			get { return _title.Alignment; }
			set { _title.Alignment = value; }
		}

		public override RectangleF Position
		{
			get { return Chart.Convert(_title.Position); }
			set { _title.Position = Chart.Convert(value); }
		}

		public override bool Visible
		{
			get { return _title.Visible; }
			set { _title.Visible = value; }
		}

		public override Font Font
		{
			get { return _title.Font; }
			set { _title.Font = value; }
		}

		public override Color ForeColor
		{
			get { return _title.ForeColor; }
			set { _title.ForeColor = value; }
		}

		public override Color BackColor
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

		/// <summary>
		/// This is the wrapped title's own Tag, so a value stored here is also seen through the
		/// underlying chart title.
		/// </summary>
		public override object Tag
		{
			get { return _title.Tag; }
			set { _title.Tag = value; }
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!(obj is Title cs))
				return false;
			return _title == cs._title;
		}

		public override bool Equals(TalmeVio.Model.Charting.Title o)
		{
			// Null gives false, but a different TalmeVio Title subclass fails the cast with
			// InvalidCastException.
			return o != null && _title == ((Title)o)._title;
		}

		public override int GetHashCode()
		{
			return _title.GetHashCode();
		}

		public static bool operator ==(Title a, Title b)
		{
			// ReferenceEquals handles two nulls and the same instance before the field comparison,
			// and avoids recursing into this operator.
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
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
