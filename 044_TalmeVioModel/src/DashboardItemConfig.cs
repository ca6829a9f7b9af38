/*
 * Holds one dashboard item's layout for a single target: grid row and column with spans, hidden
 * and undefined flags, border thickness and colour, and display switches for zoom controls, title,
 * footer and popup. It writes these as child elements of dashboarditemconfig, and reads them back
 * in any order by element name.
 */
using System.Drawing;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class DashboardItemConfig :SerialisableObject
	{
		#region Constructor

		public DashboardItemConfig()
		{
			// Spans start at 1 so that a fresh config covers one cell; Row and Column start at 0
			// and the border starts at zero thickness.
			ColumnSpan = RowSpan = 1;
		}

		#endregion //Constructor

		#region Properties

		public int TargetID {get; set;}
		public int Row { get; set; }
		public int RowSpan { get; set; }
		public int Column { get; set; }
		public int ColumnSpan { get; set; }
		public bool Hidden { get; set; }
		public bool IsUndefined { get; set; }

		public double BorderThickness { get; set; }
		public Color BorderColour { get; set; }

		public bool DisplayZoomControls { get; set; }
		public bool ShowTitle { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowAsPopup { get; set; }

        #endregion //Properties

        #region Xml

        public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "dashboarditemconfig") throw new System.Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// Loops until the dashboarditemconfig end tag; every case reads its element fully so
			// that the reader moves on.
			while (reader.LocalName != "dashboarditemconfig")
			{
				switch (reader.LocalName)
				{
					case "targetid":
						TargetID = reader.ReadElementContentAsInt();
						break;
					case "row":
						Row = reader.ReadElementContentAsInt();
						break;
					case "rowspan":
						RowSpan = reader.ReadElementContentAsInt();
						break;
					case "column":
						Column = reader.ReadElementContentAsInt();
						break;
					case "columnspan":
						ColumnSpan = reader.ReadElementContentAsInt();
						break;
					case "hidden":
						Hidden = IsTrue(reader.ReadElementContentAsString());
						break;
					case "isundefined":
						IsUndefined = IsTrue(reader.ReadElementContentAsString());
						break;
					case "borderthickness":
						// ReadElementContentAsDouble expects XML number format, which matches the
						// invariant-culture text written for borderthickness.
						BorderThickness = reader.ReadElementContentAsDouble();
						break;
					case "bordercolour":
						// Restores the ARGB value written below; Transparent, for example, is
						// stored as 16777215.
						BorderColour = Color.FromArgb(reader.ReadElementContentAsInt());
						break;
					case "displayzoom":
						DisplayZoomControls = IsTrue(reader.ReadElementContentAsString());
						break;
					case "showaspopup":
						ShowAsPopup = IsTrue(reader.ReadElementContentAsString());
						break;
					case "showtitle":
						ShowTitle = IsTrue(reader.ReadElementContentAsString());
						break;
                    case "showfooter":
                        ShowFooter = IsTrue(reader.ReadElementContentAsString());
                        break;
                    default:
						// Elements not named above go to the base handler, so the loop still
						// advances past them.
						base.ReadUnknownElement(reader);
						break;
				}
			}
			// Consumes the end tag, leaving the reader on whatever follows this config.
			reader.Read();
		}



		public override void WriteXml(XmlWriter writer)
		{
			// The write order differs from the read order, which is harmless because reading
			// matches on element names only.
			writer.WriteStartElement("dashboarditemconfig");
			writer.WriteElementString("targetid", TargetID.ToString());
			writer.WriteElementString("row", Row.ToString());
			writer.WriteElementString("column", Column.ToString());
			writer.WriteElementString("rowspan", RowSpan.ToString());
			writer.WriteElementString("columnspan", ColumnSpan.ToString());
			writer.WriteElementString("hidden", BoolToString(Hidden));
			writer.WriteElementString("isundefined", BoolToString(IsUndefined));

			writer.WriteElementString("borderthickness", BorderThickness.ToString(CultureInfo.InvariantCulture));

			writer.WriteElementString("bordercolour", BorderColour.ToArgb().ToString(CultureInfo.InvariantCulture));

			writer.WriteElementString("displayzoom", BoolToString(DisplayZoomControls));
			writer.WriteElementString("showaspopup", BoolToString(ShowAsPopup));
			writer.WriteElementString("showtitle", BoolToString(ShowTitle ));
            writer.WriteElementString("showfooter", BoolToString(ShowFooter));

            writer.WriteEndElement();
		}

		

		#endregion //Xml
	}


}
