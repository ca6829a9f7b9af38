/*
 * Models a dashboard text label with a caption, rich text, HTML, background colour, vertical
 * alignment, orientation and an optional linked range. It also holds a list of driving ranges that
 * is set from outside. The label writes itself in full as a dashboardlabel element, which
 * DashboardItem embeds inline. Clone copies a label through that same XML form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	/// <summary>
	/// Internal dashboard will output the 
	/// caption only.
	/// AutoSizeText available for using
	/// the text area vs the cell size.
	/// </summary>
	public class DashboardLabel :SerialisableObject, IRangeDrivenObject, IGuidObject, IWysiwygLabel
    {
        #region Constructors

        public DashboardLabel()
        {
            // Each new label gets its own Guid, which ReadXml replaces when a guid element is
            // present.
            Guid = Guid.NewGuid();
            // RefreshOnDrivingCellChange is not written to or read from XML, so a loaded label
            // keeps this default.
            RefreshOnDrivingCellChange = true;
        }
        #endregion //Constructors

        #region Properties

        public string Caption { get; set; }
		public Color Backcolour { get; set; }
		public Guid Guid { get; set; }
		public string Html { get; set; }
        public string RichText { get; set; }
		public CellFormat.VerticalAlignments VerticalAlignment { get; set; }
		public bool AutoSizeText { get; set; }
		public int Orientation { get; set; }
		public Range LinkTo { get; set; }
		public bool RefreshOnDrivingCellChange { get; set; }


		#endregion //Properties

		#region Driving Cells

		/// <summary>
		/// Stays null until SetDrivingRanges is called; the setter keeps the caller's list itself
		/// rather than a copy.
		/// </summary>
		private List<Range> _cells;

		public void SetDrivingRanges(List<Range> cells)
		{
			_cells = cells;
		}

		public List<Range> GetDrivingRanges()
		{
			// When no list was set, each call returns a new empty list, so adding to it has no
			// effect on the label.
			return _cells ?? new List<Range>();
		}

		#endregion //Driving Cells

		#region Clone

		public DashboardLabel Clone(Workbook book)
		{
			DashboardLabel newLabel = new DashboardLabel();
			// State is copied by assigning this label's Xml to the new one, so WriteXml and
			// ReadXml decide what a clone carries. The assignment runs inside an
			// UnknownElementReader scope built from the workbook's ReadCustomXml.
			using (new UnknownElementReader(book.ReadCustomXml)) newLabel.Xml = Xml;
			return newLabel;
		}
		#endregion //Clone

		#region Xml

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "dashboardlabel") throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (reader.LocalName != "dashboardlabel")
			{
				switch (reader.LocalName)
				{
					case "guid":
						Guid = new Guid(reader.ReadElementContentAsString());
						break;
					case "caption":
						Caption = reader.ReadElementContentAsString();
						break;
					case "richtext":
						RichText = reader.ReadElementContentAsString();
						break;
					case "html":
						Html = reader.ReadElementContentAsString();
						break;
					case "backcolour":
						Backcolour = Color.FromArgb(reader.ReadElementContentAsInt());
						break;
					case "verticalalignment":
						// Parsing ignores case and matches the enum name written by ToString
						// below; an unknown name makes Enum.Parse throw.
						VerticalAlignment = (CellFormat.VerticalAlignments)System.Enum.Parse(typeof(CellFormat.VerticalAlignments), reader.ReadElementContentAsString(), true);
						break;
					case "autosizetext":
						AutoSizeText = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;
					case "orientation":
						Orientation = reader.ReadElementContentAsInt();
						break;
					case "linkto":
						// Steps into the linkto wrapper, reads the inner range element through the
						// base unknown-element handler, which yields null if that element is not a
						// Range, then reads past the wrapper's end tag.
						reader.Read();
						LinkTo = base.ReadUnknownElement(reader) as Range;
						reader.Read();
						break;
					default:
						base.ReadUnknownElement(reader);
						break;
				}
			}

			reader.Read();
		}


		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("dashboardlabel");

			writer.WriteElementString("guid", Guid.ToString());
			writer.WriteElementString("caption", Caption);
			writer.WriteElementString("richtext", RichText); //Always want to write this even if soon to have a RichText overwritten by Html, since Html won't support writing to an empty cell so may need converting next time it's opened.
			writer.WriteElementString("html", Html);
			writer.WriteElementString("backcolour", Backcolour.ToArgb().ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteElementString("verticalalignment", VerticalAlignment.ToString());
			writer.WriteElementString("autosizetext", SerialisableObject.BoolToString(AutoSizeText));
			writer.WriteElementString("orientation", Orientation.ToString());

			// Write linkto
			if (LinkTo != null)
			{
				// The wrapper is written only when a range is linked; when it is absent on read,
				// LinkTo stays null.
				writer.WriteStartElement("linkto");
				Workbook.WriteRangeElement(writer, LinkTo, false);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		#endregion //Xml
	}
}
