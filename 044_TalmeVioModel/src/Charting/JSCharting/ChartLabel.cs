/*
 * Holds a chart label's text in three forms (caption, rich text and HTML) with its colour,
 * alignment, sizing and orientation, and saves and loads it as a chartlabel XML element with one
 * child element per property. The Guid made in the constructor is replaced by the one read back,
 * so a label keeps its identity over a save and load. The driving ranges are held in memory only
 * and are not written.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Xml;
using System;

namespace TalmeVio.Model.Charting.JSCharting
{
	/// <summary>
	/// Fancy label that can be added to the Chart
	/// </summary>
	public class ChartLabel : SerialisableObject, IWysiwygLabel, IRangeDrivenObject
	{

		public string Html { get; set; }
		public string Caption { get; set; }
		public string RichText { get; set; }
		public bool AutoSizeText { get; set; }
		public int Orientation { get; set; }
		public Color Backcolour { get; set; }
		public CellFormat.VerticalAlignments VerticalAlignment { get; set; }
		public bool RefreshOnDrivingCellChange { get; set; }
		/// <summary>
		/// Only ReadXml can change it after construction, by parsing the guid child element.
		/// </summary>
		public Guid Guid { get; private set; }

		List<Range> _cells;

		public ChartLabel()
		{
			Guid = Guid.NewGuid();
		}

		public void SetDrivingRanges(List<Range> cells)
		{
			_cells = cells;
		}

		/// <summary>
		/// With no ranges set it returns a fresh empty list, so callers can loop without a null
		/// check, but items added to that list are not kept.
		/// </summary>
		public List<Range> GetDrivingRanges()
		{
			return _cells ?? new List<Range>();
		}



		#region Load and Save XML
		/// <summary>
		/// Read Xml, expects current element to be chartlabel element
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "chartlabel")
			{
				throw new Exception("Unexpected Node");
			}

			// A self-closed chartlabel element has no children or end tag, so the reader just
			// steps past it and every property keeps its current value.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			do
			{
				// Each ReadElementContentAs call consumes the whole child element and leaves the
				// reader on the next sibling; the loop ends only on the chartlabel end tag, which
				// it steps past.
				switch (reader.LocalName)
				{
					case "chartlabel":
						reader.Read();
						return;

					case "guid": Guid = new Guid(reader.ReadElementContentAsString()); break;
					case "caption": Caption = reader.ReadElementContentAsString(); break;
					case "richtext": RichText = reader.ReadElementContentAsString(); break;
					case "html": Html = reader.ReadElementContentAsString(); break;
					// Colours are stored as the signed ARGB integer; opaque white, for example, is
					// written as -1, and FromArgb(-1) gives it back.
					case "backcolour": Backcolour = Color.FromArgb(reader.ReadElementContentAsInt()); break;
					case "verticalalignment": VerticalAlignment = (CellFormat.VerticalAlignments)System.Enum.Parse(typeof(CellFormat.VerticalAlignments), reader.ReadElementContentAsString(), true); break;
					case "autosizetext": AutoSizeText = IsTrue(reader.ReadElementContentAsString()); break;
					case "orientation": Orientation = reader.ReadElementContentAsInt(); break;
					default:
						//Unknown node  
						ReadUnknownElement(reader);
						break;
				}
			}
			while (true);
		}

		/// <summary>
		/// Write to XML
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("chartlabel");

			writer.WriteElementString("guid", Guid.ToString());
			writer.WriteElementString("caption", Caption);
			writer.WriteElementString("richtext", RichText);
			writer.WriteElementString("html", Html);
			writer.WriteElementString("backcolour", Backcolour.ToArgb().ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteElementString("verticalalignment", VerticalAlignment.ToString());
			writer.WriteElementString("autosizetext", BoolToString(AutoSizeText));
			writer.WriteElementString("orientation", Orientation.ToString());

			writer.WriteEndElement();
		}
		#endregion

	}
}
