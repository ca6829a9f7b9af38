/*
 * Describes a footnote on a chart: the same text and style data as a chart label plus a position,
 * kept in a footnote XML element. A collection class stores the footnotes under a footnotes
 * element and keeps two settings of its own as attributes of that element. Reading starts from the
 * constructor's defaults, so any position element missing from the XML leaves its default in
 * place. The collection's element and item handling and its attribute hooks come from its base
 * class; only the two attributes are handled here.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Xml;
using System.Drawing;
using System.Globalization;
using static TalmeVio.Xml.Serialization.SerialisableObject;

namespace TalmeVio.Model.Charting.JSCharting
{
	/// <summary>
	/// Fancy label that can be added to the Chart
	/// </summary>
	public class Footnote : SerialisableObject, IWysiwygLabel, IRangeDrivenObject
	{
		public Footnote()
		{
			Guid = Guid.NewGuid();
			SetPositionDefaults();
		}

		/// <summary>
		/// With these values, a footnote whose XML has no position elements reads back at X 200, Y
		/// 50, LabelX 100 and LabelY 50.
		/// </summary>
		private void SetPositionDefaults()
		{
			//Leave Width and Height at 0 as default to cause the label to size itself

			X = 200;
			Y = 50;
			LabelX = 100;
			LabelY = 50;

			Anchor = AnchorStyles.Top | AnchorStyles.Left;
		}
		public string Html { get; set; }
		public string Caption { get; set; }
		public string RichText { get; set; }
		public bool AutoSizeText { get; set; }
		public int Orientation { get; set; }
		public Color Backcolour { get; set; }
		public CellFormat.VerticalAlignments VerticalAlignment { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int LabelX { get; set; }
		public int LabelY { get; set; }
		public float Height { get; set; }
		public float Width { get; set; }
		public AnchorStyles Anchor { get; set; }
		public bool RefreshOnDrivingCellChange { get; set; }
		public Guid Guid { get; private set; }

		List<Range> _cells;

		public void SetDrivingRanges(List<Range> cells)
		{
			_cells = cells;
		}

		/// <summary>
		/// Returns a new empty list when no ranges were set, so adding to the returned list changes
		/// nothing here.
		/// </summary>
		public List<Range> GetDrivingRanges()
		{
			return _cells ?? new List<Range>();
		}


		#region Load and Save XML
		/// <summary>
		/// Read Xml, expects current element to be footnote element
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "footnote")
			{
				throw new Exception("Unexpected Node");
			}


			// A self-closed footnote element is stepped past and every property keeps its current
			// or default value.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			do
			{
				// Loops until the footnote end tag, which is stepped past; each known child is
				// read whole by its ReadElementContentAs call, leaving the reader on the next
				// sibling.
				switch (reader.LocalName)
				{
					case "footnote":
						reader.Read();
						return;

					case "guid": Guid = new Guid(reader.ReadElementContentAsString()); break;
					case "caption": Caption = reader.ReadElementContentAsString(); break;
					case "richtext": RichText = reader.ReadElementContentAsString(); break;
					case "html": Html = reader.ReadElementContentAsString(); break;
					case "backcolour": Backcolour = Color.FromArgb(reader.ReadElementContentAsInt()); break;
					case "verticalalignment": VerticalAlignment = (CellFormat.VerticalAlignments)System.Enum.Parse(typeof(CellFormat.VerticalAlignments), reader.ReadElementContentAsString(), true); break;
					case "autosizetext": AutoSizeText = IsTrue(reader.ReadElementContentAsString()); break;
					case "orientation": Orientation = reader.ReadElementContentAsInt(); break;
					// The four position values must be whole numbers; content such as 12.5 makes
					// ReadElementContentAsInt throw.
					case "x": X = reader.ReadElementContentAsInt(); break;
					case "y": Y = reader.ReadElementContentAsInt(); break;
					case "labelx": LabelX = reader.ReadElementContentAsInt(); break;
					case "labely": LabelY = reader.ReadElementContentAsInt(); break;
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
			writer.WriteStartElement("footnote");
			writer.WriteElementString("guid", Guid.ToString());
			writer.WriteElementString("caption", Caption);
			writer.WriteElementString("richtext", RichText);
			writer.WriteElementString("html", Html);
			writer.WriteElementString("backcolour", Backcolour.ToArgb().ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("verticalalignment", VerticalAlignment.ToString());
			writer.WriteElementString("autosizetext", BoolToString(AutoSizeText));
			writer.WriteElementString("orientation", Orientation.ToString());

			// Invariant culture keeps the digits the same on any locale, so the values read back
			// unchanged.
			writer.WriteElementString("x", X.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("y", Y.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("labelx", LabelX.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("labely", LabelY.ToString(CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}
		#endregion


	}

	/// <summary>
	/// Footnote support.
	/// </summary>
	public class FootnoteCollection : SerialisableObjectCollection<Footnote>
	{
		/// <summary>
		/// Lets a parent choose the XML element name; the parameterless form uses footnotes.
		/// </summary>
		public FootnoteCollection(string XmlNodeName) : base(XmlNodeName)
		{ }

		public FootnoteCollection() : base("footnotes")
		{ }

		/// <summary>
		/// Saved by number in declared order, from Number as 0 to RomanLowerCase as 4, so
		/// reordering the members changes what saved files mean.
		/// </summary>
		public enum LabelStyles
		{
			Number,
			Letter,
			LetterLowerCase,
			Roman,
			RomanLowerCase,
		}

		public bool Floating { get; set; }
		public LabelStyles LabelStyle { get; set; }


		//Must be overridden to dump custom attributes
		protected override void WriteAttributes(XmlWriter writer)
		{
			writer.WriteAttributeString("floating", BoolToString(Floating));
			writer.WriteAttributeString("labelstyle", ((int)LabelStyle).ToString(CultureInfo.InvariantCulture));
		}

		//Must be overridden to read custom attributes
		protected override void ReadAttributes(XmlReader reader)
		{
			// Walks every attribute of the collection element; names other than floating and
			// labelstyle are ignored, and a missing attribute leaves its property unchanged.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "floating":
						Floating = IsTrue(reader.Value);
						break;
					case "labelstyle":
						// For example, labelstyle="3" gives Roman.
						LabelStyle = (LabelStyles)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;
				}
			}
		}
	}

}
