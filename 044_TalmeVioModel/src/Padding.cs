/*
 * A box model element serialised as a "padding" element. It can be built with equal sides, four
 * separate sides, or as a copy of another padding.
 */
using System.Xml.Serialization;

namespace TalmeVio.Model
{
    public class Padding:BoxModelElement
    {
        // Serialiation Only
		public Padding():base("padding")
		{}
		
        public Padding(int size):base("padding", size, size, size, size)
		{
		}
		
		public Padding(int top, int right, int bottom, int left):base("padding", top, right, bottom, left)
		{}

		public Padding(Padding p):base("padding", p.Top, p.Right, p.Bottom, p.Left)
		{
		}
    }
}
