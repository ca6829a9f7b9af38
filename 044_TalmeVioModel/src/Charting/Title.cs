/*
 * Declares, as an abstract class, a chart title's text, name, font, colours, alignment, position,
 * visibility and a free Tag object, with each subclass supplying the storage and its own equality
 * test.
 */
using System;
using System.Drawing;

namespace TalmeVio.Model.Charting
{
	public abstract class Title : IEquatable<Title>
	{
		public abstract ContentAlignment Alignment { get; set; }

		public abstract RectangleF Position { get; set; }

		public abstract bool Visible { get; set; }

		public abstract Color ForeColor { get; set; }

		public abstract Color BackColor { get; set; }

		public abstract Font Font { get; set; }

		public abstract string Text { get; set; }

		public abstract string Name { get; set; }

		public abstract object Tag { get; set; }
        
        public abstract bool Equals(Title o);
	}
}
