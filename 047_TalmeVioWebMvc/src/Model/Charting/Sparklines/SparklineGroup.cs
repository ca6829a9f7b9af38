/*
 * Holds a sparkline group: a list of sparklines plus shared display settings, a source range,
 * point colours and axes, serialised as one sparklinegroup element. WriteXml emits the settings as
 * attributes, then sourcedata, the sparklines, points and axes. ReadXml accepts the children in
 * any order, appends each sparkline and replaces Points or Axes when their elements appear.
 * Because it derives from List, it implements both serialisation interfaces itself and forwards
 * Xml, LoadXml and SaveXml to SerialisableObject's static helpers.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class SparklineGroup : List<Sparkline>, TalmeVio.Xml.Serialization.ISerialisableObject, System.Xml.Serialization.IXmlSerializable
	{
		public SparklineGroup()
			: base()
		{
			Points = new SparkPoints();
			Axes = new SparkAxes();
		}

		public int DisplayBlanksAs { get; set; }
		public bool DisplayHidden { get; set; }
		public double LineWeight { get; set; }
		public string Location { get; set; }
		public int PlotBy { get; set; }
		public int Type { get; set; }
		public Range SourceData { get; set; }
		public int SeriesColor { get; set; }

		public SparkPoints Points { get; private set; }
		public SparkAxes Axes { get; private set; }

		#region XML Serialisation

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("sparklinegroup");

			writer.WriteAttributeString("displayblanksas", DisplayBlanksAs.ToString());
			writer.WriteAttributeString("displayhidden", SerialisableObject.BoolToString(DisplayHidden));
			// Invariant culture keeps the decimal separator a period, so the first parse attempt
			// in ReadXml matches.
			writer.WriteAttributeString("lineweight", LineWeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// A null Location is written as an empty attribute value, so it reads back as an empty
			// string rather than null.
			writer.WriteAttributeString("location", Location);
			writer.WriteAttributeString("plotby", PlotBy.ToString());
			writer.WriteAttributeString("type", Type.ToString());
			writer.WriteAttributeString("seriescolor", SeriesColor.ToString());

			writer.WriteStartElement("sourcedata");
			Workbook.WriteRangeElement(writer, SourceData, false);
			writer.WriteEndElement();

			// Writes the sparklines, then the points, then the axes.
			foreach (Sparkline s in this)
			{
				s.WriteXml(writer);
			}

			if (Points != null)
			{
				Points.WriteXml(writer);
			}

			if (Axes != null)
			{
				Axes.WriteXml(writer);
			}

			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "sparklinegroup")
			{
				throw new Exception("Unexpected Node");
			}

			bool isEmpty = reader.IsEmptyElement;
			// IsEmptyElement was captured first because it reads false once the reader sits on an
			// attribute.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "displayblanksas":
						DisplayBlanksAs = Convert.ToInt32(reader.Value);
						break;

					case "displayhidden":
						DisplayHidden = TalmeVio.Xml.Serialization.SerialisableObject.IsTrue(reader.Value);
						break;

					case "lineweight":
						// Tries invariant culture first. If that throws, it retries with the
						// current culture, and if that also fails the exception propagates out of
						// ReadXml.
						try
						{
							LineWeight = Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
						}
						catch
						{
							LineWeight = Convert.ToDouble(reader.Value);
						}

						break;

					case "location":
						Location = reader.Value;
						break;

					case "plotby":
						PlotBy = Convert.ToInt32(reader.Value);
						break;

					case "type":
						Type = Convert.ToInt32(reader.Value);
						break;

					case "seriescolor":
						SeriesColor = Convert.ToInt32(reader.Value);
						break;
				}
			}

			// An empty element carries only attributes; one Read moves past it, leaving the
			// sparklines, points and axes as they were.
			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					// Reaching the group's end tag ends the loop, and the reader is moved past
					// that tag.
					case "sparklinegroup":
						reader.Read();
						return;

					case "sourcedata":
						reader.Read();

						// Calls the static overload with this group passed explicitly, since the
						// group is not a SerialisableObject.
						SourceData = SerialisableObject.ReadUnknownElement(this, reader) as Range;

						reader.Read();

						break;

					case "sparkline":
						// Each sparkline element appends a new entry, and nothing clears the list
						// first, so reading into a non-empty group adds to its existing
						// sparklines.
						Sparkline sparkline = new Sparkline();

						sparkline.ReadXml(reader);

						Add(sparkline);

						break;

					case "points":
						// A fresh collection replaces the current points, so colours from before
						// the read are not merged.
						Points = new SparkPoints();
						Points.ReadXml(reader);
						break;

					case "axes":
						Axes = new SparkAxes();
						Axes.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		public string Xml
		{
			get
			{
				return SerialisableObject.GetXml(this);
			}

			set
			{
				SerialisableObject.SetXml(this, value);
			}
		}

		public void LoadXml(string Path)
		{
			SerialisableObject.LoadXml(this, Path);
		}

		public void SaveXml(string Path)
		{
			SerialisableObject.SaveXml(this, Path);
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		#endregion
	}
}
