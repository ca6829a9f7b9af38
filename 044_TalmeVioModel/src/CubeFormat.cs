/*
 * Holds one cell format (fore and back colour, font flags, font name, font size, indent) whose
 * values are fixed at construction. Two instances are equal exactly when all six values match, so
 * formats can be compared and used as dictionary keys.
 */
using System;

namespace TalmeVio.Model
{
	public class CubeFormat :IEquatable<CubeFormat>
	{
		#region Properties

		public int ForeColor { get; private set; }
		public int BackColor { get; private set; }
		public int FontFlags { get; private set; }
		public string FontName { get; private set; }
		public int FontSize { get; private set; }
		public int Indent { get; private set; }

		#endregion //Properties

		#region Constructor

		public CubeFormat(int fgcolor, int bgcolor, int fontflags, string fontname, int fontsize, int indent)
		{
			ForeColor = fgcolor;
			BackColor = bgcolor;
			FontFlags = fontflags;
			FontName = fontname;
			FontSize = fontsize;
			Indent = indent;
		}

		#endregion //Constructor

		#region Equality

		public override int GetHashCode()
		{
			// unchecked lets the running multiply-and-add wrap on overflow instead of throwing in
			// a checked build; a null FontName contributes 0, so two formats with null names hash
			// alike.
			unchecked
			{
				int hash = 17;
				hash = hash * 29 + ForeColor.GetHashCode();
				hash = hash * 29 + BackColor.GetHashCode();
				hash = hash * 29 + FontFlags.GetHashCode();
				hash = hash * 29 + (FontName == null ? 0 : FontName.GetHashCode());
				hash = hash * 29 + FontSize.GetHashCode();
				hash = hash * 29 + Indent.GetHashCode();
				return hash;
			}
		}

		public bool Equals(CubeFormat other)
		{
			// A null argument is never equal; a null FontName on both sides compares equal through
			// string ==.
			if (other == null) return false;
			return ForeColor == other.ForeColor
				&& BackColor == other.BackColor
				&& FontFlags == other.FontFlags
				&& FontName == other.FontName
				&& FontSize == other.FontSize
				&& Indent == other.Indent;
		}

		public override bool Equals(object obj)
		{
			// Any object that is not a CubeFormat becomes null through the cast and so compares
			// unequal.
			return Equals(obj as CubeFormat);
		}

		#endregion //Equality
	}
}
