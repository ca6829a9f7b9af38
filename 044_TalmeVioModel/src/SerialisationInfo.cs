using System;
using System.Drawing;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	/// <summary>
	/// Holds the layout areas and timing recorded when a report element was last serialised.
	/// </summary>
	public class SerialisationInfo : SerialisableObject
	{

		#region Properties

		/// <summary>
		/// MinValue until a date is set or read.
		/// </summary>
		DateTimeOffset _date = DateTimeOffset.MinValue;
		/// <summary>
		/// Kept as fields so Offset can shift them in place. Rectangle is a struct, and offsetting
		/// the copy a property returns would change nothing.
		/// </summary>
		Rectangle _titleArea, _filterArea, _dataOuterArea;

		/// <summary>
		/// The last date on which this ReportElement was serialised
		/// </summary>
		public DateTimeOffset Date { get { return _date; } set { _date = value; } }

		/// <summary>
		/// The time taken to serialise it.
		/// </summary>
		public TimeSpan Duration { get; set; }

		/// <summary>
		/// True = This data is Limited!
		/// </summary>
		public bool Partial { get; set; }

		/// <summary>
		/// The outer area of the Title Area - should be specified as a screen area.
		/// </summary>
		public Rectangle TitleArea
		{
			get { return _titleArea; }
			set { _titleArea = value; }
		}

		/// <summary>
		/// The outer area of the Filter/Page Area - should be specified as a screen area.
		/// </summary>
		public Rectangle FilterArea
		{
			get { return _filterArea; }
			set { _filterArea = value; }
		}

		/// <summary>
		/// The outer area of the Data - should be specified as a screen area.
		/// </summary>
		public Rectangle DataOuterArea
		{
			get { return _dataOuterArea; }
			set { _dataOuterArea = value; }
		}

		#endregion

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("serialisationinfo");
			writer.WriteElementString("titlearea", this.TitleArea.ToXmlString());
			writer.WriteElementString("filterarea", this.FilterArea.ToXmlString());
			writer.WriteElementString("dataouterarea", this.DataOuterArea.ToXmlString());

			// The "O" format keeps the offset and full precision.
			writer.WriteElementString("date", this.Date.ToString("O"));
			writer.WriteElementString("duration", this.Duration.ToString());

			writer.WriteElementString("partial", BoolToString(Partial));

			writer.WriteEndElement();
		}
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "serialisationinfo")
				throw new Exception("Unexpected Node");

			// The areas are reset so that missing elements leave them empty. Date, Duration and
			// Partial are not reset.
			this.Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "serialisationinfo":
						reader.Read();
						return;

					case "titlearea":
						this.TitleArea = DrawingExtensions.RectangleFromXmlString(reader.ReadElementContentAsString());
						continue;
					case "filterarea":
						this.FilterArea = DrawingExtensions.RectangleFromXmlString(reader.ReadElementContentAsString());
						continue;
					case "dataouterarea":
						this.DataOuterArea = DrawingExtensions.RectangleFromXmlString(reader.ReadElementContentAsString());
						continue;

					case "date":
						this.Date = reader.ReadElementContentAsDateTime();
						continue;
					case "duration":
						this.Duration = TimeSpan.Parse(reader.ReadElementContentAsString());
						continue;

					case "partial":
						Partial = IsTrue(reader.ReadElementContentAsString());
						continue;
				}

				reader.Skip();
			}
		}

		public void Clear()
		{
			this.TitleArea = System.Drawing.Rectangle.Empty;
			this.FilterArea = System.Drawing.Rectangle.Empty;
			this.DataOuterArea = System.Drawing.Rectangle.Empty;
		}

		public static readonly SerialisationInfo Empty = new SerialisationInfo();

		/// <summary>
		/// Create a clone of these Serialisation Info
		/// </summary>
		public SerialisationInfo Clone()
		{
			// Copies only the three areas; Date, Duration and Partial keep their defaults in the
			// clone.
			var info = new SerialisationInfo();
			info.TitleArea = this.TitleArea;
			info.FilterArea = this.FilterArea;
			info.DataOuterArea = this.DataOuterArea;
			return info;
		}

		/// <summary>
		/// Change the coords of this Serialisation Info
		/// </summary>
		public void Offset(Point pos)
		{
			// Example: an offset of (10,5) moves an area at (0,0) to (10,5). Widths and heights
			// are unchanged.
			_titleArea.Offset(pos);
			_filterArea.Offset(pos);
			_dataOuterArea.Offset(pos);
		}
	}
}
