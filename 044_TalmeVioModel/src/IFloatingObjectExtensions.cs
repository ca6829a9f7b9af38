/*
 * Extension helpers for IFloatingObject. They save and load its associated rectangle and shape
 * name as an "associatedrange" element, copy layout settings from one object to another, and build
 * a RectangleF from its bounds. The static ReadAssociatedRectangle does the parsing, and the
 * extension overload of the same name assigns the results to the object.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace TalmeVio.Model
{
	public static class IFloatingObjectExtensions
	{
		public static void WriteAssociatedRectangle(this IFloatingObject fo, XmlWriter writer)
		{
			writer.WriteStartElement("associatedrange");
			// Invariant culture keeps the integers readable by int.Parse in any locale.
			writer.WriteAttributeString("l", fo.AssociatedRectangle.Left.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("t", fo.AssociatedRectangle.Top.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("w", fo.AssociatedRectangle.Width.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("h", fo.AssociatedRectangle.Height.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("shapename", fo.AssociatedShapeName);
			writer.WriteEndElement();
		}

		public static void ReadAssociatedRectangle(this IFloatingObject fo, XmlReader reader)
		{
			fo.AssociatedRectangle = ReadAssociatedRectangle(reader, out var shapeName);
			fo.AssociatedShapeName = shapeName;
		}

		public static Rectangle ReadAssociatedRectangle(XmlReader reader, out string shapeName)
		{
			if (reader.LocalName != "associatedrange")
				throw new Exception("Unexpected Node");

			var empty = reader.IsEmptyElement;

			// -1 marks a value as not found. A real coordinate of -1 is therefore treated as
			// missing as well.
			const int NOT_FOUND = -1;
			int h = NOT_FOUND, w = NOT_FOUND, t = NOT_FOUND, l = NOT_FOUND;

			shapeName = null;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "l":
						// int.Parse throws on text that is not an integer.
						l = int.Parse(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "t":
						t = int.Parse(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "w":
						w = int.Parse(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "h":
						h = int.Parse(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "shapename":
						shapeName = reader.Value;
						break;
				}
			}

			Rectangle rect = Rectangle.Empty;

			// A rectangle is built only when all four values are present. For example, l=10, t=20
			// and w=100 with no h gives Rectangle.Empty.
			if (t != NOT_FOUND && l != NOT_FOUND && w != NOT_FOUND && h != NOT_FOUND)
			{
				rect = new Rectangle(l, t, w, h);
			}

			if (empty)
			{
				reader.Read();
				return rect;
			}

			reader.Read();
			while (true)
			{
				if (reader.LocalName == "associatedrange")
				{
					reader.Read();
					return rect;
				}

				reader.Skip();
			}
		}

		/// <summary>
		/// This copies position, size, placement, print flag and AssociatedRectangle, but not
		/// AssociatedShapeName.
		/// </summary>
		public static void CopySettings(this IFloatingObject src, IFloatingObject dest)
		{
			dest.Top = src.Top;
			dest.Left = src.Left;
			dest.Width = src.Width;
			dest.Height = src.Height;
			dest.Placement = src.Placement;
			dest.PrintObject = src.PrintObject;
			dest.AssociatedRectangle = src.AssociatedRectangle;
		}

		/// <summary>
		/// The RectangleF arguments are x, y, width and height, so Left maps to x and Top maps to
		/// y.
		/// </summary>
		public static RectangleF GetRectangle(this IFloatingObject fo) => new(fo.Left, fo.Top, fo.Width, fo.Height);
	}
}
