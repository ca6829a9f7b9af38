/*
 * A box model element serialised as a "margin" element. It can be built with equal sides, four
 * separate sides, or as a copy of another margin.
 */
using System.Xml.Serialization;

namespace TalmeVio.Model
{
    public class Margin:BoxModelElement
    {
        // Serialiation Only
		public Margin():base("margin")
		{}

		public Margin(int size) : base("margin", size, size, size, size)
		{
		}

		public Margin(int top, int right, int bottom, int left) : base("margin", top, right, bottom, left)
		{}

		public Margin(Margin m) : base("margin", m.Top, m.Right, m.Bottom, m.Left)
		{
		}
    }
}
