/*
 * Holds the drawing and scaling settings of one chart axis and saves them to and loads them from
 * an XML element whose name is fixed when the axis is created. The constructor creates the grid,
 * tick and label child templates once, and reading fills those same objects in place. WriteXml
 * puts every attribute first and then the child elements. ReadXml first clears minimum, maximum,
 * crossing and scale matching, so an element missing from the XML leaves that value on auto.
 * Subclasses add their own child elements through the WriteElements and ReadElement hooks.
 */
using System;
using System.Drawing;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model.Analysis;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class AxisTemplate : AxisObjectTemplate
	{
		/// <summary>
		/// Used both as the start tag written and as the name ReadXml expects. It is not readonly
		/// because ReadXmlFromOtherAxis swaps it for a moment.
		/// </summary>
		string _elementName;

		internal AxisTemplate(string elementName)
		{
			_elementName = elementName;

			LineColor = Color.Black;
			LineStyle = Borders.BorderStyles.Solid;
			LineWidth = 1;

			IsMarginVisible = true;

			// These child element names must match the case labels in ReadXml, or the children
			// will not be read back.
			MajorGrid = new GridLineTemplate( "gridmaj" );
			MinorGrid = new GridLineTemplate( "gridmin" );
			MajorTick = new TickMarkTemplate( "tickmaj" );
			MinorTick = new TickMarkTemplate( "tickmin" );
			LabelStyle = new LabelTemplate();

			TitleIsAuto = true;
			MinMaxTrySetToZero = false;
			MinMaxAutoIgnoreOutliers = false;
			// Default outlier test: median average, median absolute deviation, threshold 3.0,
			// neither flag set, and at least one row required.
			MinMaxOutliersTest = new OutlierTest{ AverageType = AverageTypes.Median, DeviationType = DeviationTypes.MedianAbsoluteDeviation, Threshold = 3.0, FlagLowItems = false, FlagHighItems = false, MinimumRowsRequired = 1 };

			DrillIndicatorStyle = DrillIndicatorStyles.Arrow;
			DrillIndicatorColor = Color.Silver;
		}

		#region Properties

		public Color LineColor { get; set; }
		public Borders.BorderStyles LineStyle { get; set; }
		public int LineWidth { get; set; }
		public bool IsMarginVisible { get; set; }

		public IVariable<double> Minimum { get; set; }

		public IVariable<double> Maximum { get; set; }

		public IVariable<double> Crossing { get; set; }

		/// <summary>
		/// An unset variable (null) or one holding NaN counts as auto. A variable holding 0.0 is a
		/// fixed minimum of zero, not auto.
		/// </summary>
		public bool MinimumAuto => IsAuto(Minimum);

		public bool MaximumAuto => IsAuto(Maximum);

		public bool CrossingAuto => IsAuto(Crossing);

		public bool MinMaxTrySetToZero { get; set; }

		public bool MinMaxAutoIgnoreOutliers { get; set; }

		public OutlierTest MinMaxOutliersTest { get; set; }

		public const bool MinMaxOutliersMustHaveCorrectDirection = true;

		static bool IsAuto(IVariable<double> val)
		{
			return val == null || double.IsNaN(val.Value);
		}

		public GridLineTemplate MajorGrid { get; private set; }
		
		public GridLineTemplate MinorGrid { get; private set; }

		public TickMarkTemplate MajorTick { get; private set; }

		public TickMarkTemplate MinorTick { get; private set; }

		public LabelTemplate LabelStyle { get; private set; }

		public bool IsReversed { get; set; }

		public bool TitleIsAuto { get; set; }

		public string TitleOverride { get; set; }

		public Guid MatchScaleTo { get; set; }

		public bool IndentDrilledMembers { get; set; }

		public int IndentSize { get; set; }

		public bool ShowDrillIndicator { get; set; }

		public DrillIndicatorStyles DrillIndicatorStyle { get; set; }

		public Color DrillIndicatorColor { get; set; }

		public bool SpaceAfterTotals { get; set; }

		#endregion

		#region Serialisation

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement(_elementName);

			writer.WriteAttributeString("linecolor", ColorTranslator.ToHtml(LineColor));
			writer.WriteAttributeString("linestyle", ((int)LineStyle).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("linewidth", LineWidth.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("ismarginvisible", BoolToString(IsMarginVisible));
			writer.WriteAttributeString("isreversed", BoolToString(IsReversed));

			writer.WriteAttributeString("indentdrilled", BoolToString(IndentDrilledMembers));
			writer.WriteAttributeString("indentsize", IndentSize.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("drillindicator", BoolToString(ShowDrillIndicator));
			writer.WriteAttributeString("drillindicatorstyle", ((int)DrillIndicatorStyle).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("drillindicatorcolor", ColorTranslator.ToHtml(DrillIndicatorColor));
			writer.WriteAttributeString("spaceaftertotals", BoolToString(SpaceAfterTotals));

			writer.WriteAttributeString("titleauto", BoolToString(TitleIsAuto));

			// The override is written only when the title is not automatic. When the attribute is
			// absent on read, TitleOverride keeps whatever it held before.
			if (!TitleIsAuto)
				writer.WriteAttributeString("titleoverride", TitleOverride);

			// All attributes must be written before the first child element, because XmlWriter
			// cannot add attributes once element content has started.
			WriteAxisObjectAttributes(writer);
			MajorGrid.WriteXml(writer);
			MinorGrid.WriteXml(writer);
			MajorTick.WriteXml(writer);
			MinorTick.WriteXml(writer);
			LabelStyle.WriteXml(writer);

			// Minimum, maximum and crossing are written only when set. ReadXml counts on their
			// absence to leave them null, which means auto.
			if (Minimum != null)
				Minimum.WriteXml(writer, "min");

			if (Maximum != null)
				Maximum.WriteXml(writer, "max");

			writer.WriteElementString("minmaxtrysettozero", BoolToString( MinMaxTrySetToZero ) );
			writer.WriteElementString("minmaxautoignoreoutliers", BoolToString( MinMaxAutoIgnoreOutliers ) );
			// The outlier test is wrapped in its own element. ReadXml steps into this wrapper and
			// back out with a Read before and after the nested read.
			writer.WriteStartElement("minmaxoutliertest" );
				MinMaxOutliersTest.WriteXml( writer );
			writer.WriteEndElement();


			if (Crossing != null)
				Crossing.WriteXml(writer, "cross");

			// Guid.Empty means no scale matching, so the element is left out and reading leaves
			// the value empty.
			if (MatchScaleTo != Guid.Empty)
				writer.WriteElementString("matchscaleto", MatchScaleTo.ToString());

			// Subclass hook, called before the end tag so its elements nest inside this axis
			// element.
			WriteElements(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != _elementName)
				throw new Exception("Unexpected Node");

			// These are reset so that a saved axis without them comes back as auto or unmatched,
			// rather than keeping values from an earlier read.
			Maximum = null;
			Minimum = null;
			Crossing = null;
			MatchScaleTo = Guid.Empty;

			// Captured before the attribute loop moves the reader off the element node onto its
			// attributes.
			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "linecolor":
					LineColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "linestyle":
					LineStyle = (Borders.BorderStyles)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "linewidth":
					LineWidth = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "ismarginvisible":
					IsMarginVisible = IsTrue(reader.Value);
					break;
				case "isreversed":
					IsReversed = IsTrue(reader.Value);
					break;
				case "drillindicator":
					ShowDrillIndicator = IsTrue(reader.Value);
					break;
				case "drillindicatorstyle":
					DrillIndicatorStyle = (DrillIndicatorStyles)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "drillindicatorcolor":
					DrillIndicatorColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "indentdrilled":
					IndentDrilledMembers = IsTrue(reader.Value);
					break;
				case "indentsize":
					IndentSize = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "spaceaftertotals":
					SpaceAfterTotals = IsTrue(reader.Value);
					break;
				case "titleauto":
					TitleIsAuto = IsTrue(reader.Value);
					break;
				case "titleoverride":
					TitleOverride = reader.Value;
					break;
				default:
					// Attributes this class does not know are passed to the base class reader.
					ReadAxisObjectAttributes(reader);
					break;
				}
			}

			// A self-closing element has no children. Read moves past it so the caller continues
			// at the next sibling.
			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				var localName = reader.LocalName;

				// Reaching this axis's own end tag finishes the element, and Read consumes it.
				if (localName == _elementName)
				{
					reader.Read();
					return;
				}

				switch (localName)
				{
				case "gridmaj":
					MajorGrid.ReadXml(reader);
					break;
				case "gridmin":
					MinorGrid.ReadXml(reader);
					break;
				case "tickmaj":
					MajorTick.ReadXml(reader);
					break;
				case "tickmin":
					MinorTick.ReadXml(reader);
					break;
				case "label":
					LabelStyle.ReadXml(reader);
					break;
				case "matchscaleto":
					MatchScaleTo = new Guid(reader.ReadElementContentAsString());
					break;
				case "minmaxtrysettozero":
					MinMaxTrySetToZero = IsTrue( reader.ReadElementContentAsString() );
					break;
				case "minmaxautoignoreoutliers":
					MinMaxAutoIgnoreOutliers = IsTrue( reader.ReadElementContentAsString() );
					break;
				case "minmaxoutliertest":
					// The first Read enters the wrapper to reach the nested element. The second
					// steps over the wrapper's closing tag.
					reader.Read();
					MinMaxOutliersTest.ReadXml( reader );
					reader.Read();
					break;
				default:
					// The subclass hook gets the first chance at an unknown element. If it
					// declines, the element is read as a generic object. A variable is then
					// matched by the name it was written under ("min", "max" or "cross"), and any
					// other result is dropped.
					if (!ReadElement(reader))
					{
						var var = ReadUnknownElement(reader) as IVariable;

						if (var != null)
							switch (var.Name)
							{
							case "min":
								Minimum = (IVariable<double>)var;
								break;
							case "max":
								Maximum = (IVariable<double>)var;
								break;
							case "cross":
								Crossing = (IVariable<double>)var;
								break;
							}

					}
					break;
				}
			}
		}

		/// <summary>
		/// Copies all settings from another axis by assigning its Xml. Our element name is switched
		/// to the source's so that ReadXml's name check accepts the other axis's root element. The
		/// finally block restores the name even if reading throws.
		/// </summary>
		public void ReadXmlFromOtherAxis(AxisTemplate axis)
		{
			var elementName = _elementName;

			_elementName = axis._elementName;

			try
			{
				Xml = axis.Xml;
			}
			finally
			{
				_elementName = elementName;
			}
		}

		/// <summary>
		/// Called inside the axis element after all base children. The default writes nothing.
		/// </summary>
		protected virtual void WriteElements(System.Xml.XmlWriter writer)
		{
		}

		/// <summary>
		/// Returns true when the element was consumed. Returning false lets ReadXml fall back to
		/// generic element reading.
		/// </summary>
		protected virtual bool ReadElement(System.Xml.XmlReader reader)
		{
			return false;
		}
		#endregion

	}
}
