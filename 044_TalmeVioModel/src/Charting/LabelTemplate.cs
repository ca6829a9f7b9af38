/*
 * Holds how axis labels are laid out and formatted, and saves and loads them as a "label" XML
 * element. Layout flags and the format string are stored as attributes. The cell format, when
 * present, is stored as a child element. On read, each "format" child replaces the format with a
 * freshly loaded one.
 */
using System;
using System.Globalization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class LabelTemplate : AxisObjectTemplate
	{
		public LabelTemplate()
		{
			Enabled = true;

			// NaN intervals and NotSet interval types mark the interval and its offset as unset.
			Interval = double.NaN;
			IntervalType = DateTimeIntervalType.NotSet;

			IntervalOffset = double.NaN;
			IntervalOffsetType = DateTimeIntervalType.NotSet;

			TruncatedLabels = false;
			IsEndLabelVisible = true;
			IsStaggered = false;
			NextToAxis = true;

			MinimumRequiredSize = 18;
			Format = new CellFormat();
		}

		#region Properties
		public CellFormat Format { get; set; }

		public bool TruncatedLabels { get; set; }

		public bool IsEndLabelVisible { get; set; }

		public bool IsStaggered { get; set; }

		public int MinimumRequiredSize { get; set; }

		public string FormatString { get; set; }

		public bool AutoLayout { get; set; }

		public bool NextToAxis { get; set; }

		#endregion

		#region Serialisation

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("label");

			writer.WriteAttributeString("truncatedlabels", BoolToString(TruncatedLabels));
			writer.WriteAttributeString("isendlabelvisible", BoolToString(IsEndLabelVisible));
			writer.WriteAttributeString("isstaggered", BoolToString(IsStaggered));
			writer.WriteAttributeString("minreqsize", MinimumRequiredSize.ToString(CultureInfo.InvariantCulture));
			// A null format string is written as a separate marker attribute, so reading can tell
			// null apart from an empty string.
			if (FormatString == null) writer.WriteAttributeString("formatstringnull", "");
			else writer.WriteAttributeString("formatstring", FormatString);
			writer.WriteAttributeString("autolayout", BoolToString(AutoLayout));
			writer.WriteAttributeString("nexttoaxis", BoolToString(NextToAxis));

			WriteAxisObjectAttributes(writer);

			// A null format is left out. ReadXml then keeps the format the object already held.
			if (Format != null)
				Format.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "label")
				throw new Exception("Unexpected Node");

			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "truncatedlabels":
					TruncatedLabels = IsTrue(reader.Value);
					break;
				case "isendlabelvisible":
					IsEndLabelVisible = IsTrue(reader.Value);
					break;
				case "isstaggered":
					IsStaggered = IsTrue(reader.Value);
					break;
				case "minreqsize":
					MinimumRequiredSize = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "formatstring":
					FormatString = reader.Value;
                    break;
	            // The marker attribute sets the format string back to null, whatever its value.
	            case "formatstringnull":
					FormatString = null;
                    break;
	            case "autolayout":
					AutoLayout = IsTrue(reader.Value);
                    break;
	            case "nexttoaxis":
					NextToAxis = IsTrue(reader.Value);
                    break;
				default:
					ReadAxisObjectAttributes(reader);
					break;
				}
			}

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
				case "label":
					reader.Read();
					return;

				case "format":
					// A new CellFormat is created before reading, so no setting from the earlier
					// format survives.
					Format = new CellFormat();
					Format.ReadXml(reader);
					break;

				default:
					// Unknown child elements are skipped whole.
					reader.Skip();
					break;
				}
			}
		}
		#endregion
	}
}
