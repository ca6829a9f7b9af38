using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Encapsulates settings that define how a report should behave, once executed.
	/// </summary>
	public class ReportLayoutOptions : SerialisableObject
	{
		#region Constructors

		/// <summary>
		/// Row member properties are converted to columns unless turned off.
		/// </summary>
		public ReportLayoutOptions()
		{
			ConvertRowMemberPropertiesToColumns = true;
			DrillBeforeParentAxes = new List<Axes>();
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Indicates whether or not to convert the Row Member properties (the role attributes) and the row options (CalculatedMembers, NonVisibleMembers, etc) into columns.
		/// </summary>
		public bool ConvertRowMemberPropertiesToColumns { get; set; }

		/// <summary>
		/// Row member conversions. 1st is for Member properties, 2nd is Members themselves.
		/// </summary>
		public List<(
			QueryToRowsetReaderConvertor.MemberConvertor memberPropsConvertor,
			QueryToRowsetReaderConvertor.MemberConvertor memberConvertor
			)> RowMemberConvertors { get; set; }

		/// <summary>
		/// Axes on which to drill up island before adjusting parent sorting.
		/// </summary>
		public List<Axes> DrillBeforeParentAxes { get; private set; }

		public event EventHandler<QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs> DrillDownMoved;

		#endregion Properties

		#region Methods

		public void OnDrillDownMoved(QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs e)
		{
			DrillDownMoved?.Invoke(this, e);
		}


		/// <summary>
		/// Copies only the conversion flag and drill axes; RowMemberConvertors and DrillDownMoved
		/// subscribers are left as they are.
		/// </summary>
		public void CopyFrom(ReportLayoutOptions src)
		{
			ConvertRowMemberPropertiesToColumns = src.ConvertRowMemberPropertiesToColumns;
			DrillBeforeParentAxes.Clear();
			DrillBeforeParentAxes.AddRange(src.DrillBeforeParentAxes);
		}

		#region Generating Xml

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("reportlayoutoptions");
			writer.WriteAttributeString("convertrowpropstocols", BoolToString(ConvertRowMemberPropertiesToColumns));

			if (DrillBeforeParentAxes.Count > 0)
			{
				// Axes are written as their integer enum values in invariant culture, and the
				// element is left out when the list is empty.
				DrillBeforeParentAxes.WriteXml(writer, "drillbeforeparentaxes", "axis", ax => ((int)ax).ToString(CultureInfo.InvariantCulture), false);
			}

			writer.WriteEndElement();
		}

		#endregion Generating Xml

		#region Reading from Xml

		/// <summary>
		/// Expects the reader on the reportlayoutoptions start element and leaves it past the
		/// element. The axis list is cleared first so reading replaces it, but the flag keeps its
		/// current value when the attribute is absent.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "reportlayoutoptions")
				throw new Exception("Unexpected Node");

			DrillBeforeParentAxes.Clear();

			// Captured before the attribute loop, since moving onto attributes changes what
			// IsEmptyElement reports.
			var isEmptyElement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "convertrowpropstocols")
					this.ConvertRowMemberPropertiesToColumns = IsTrue(reader.Value);
			}

			if (isEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// Loops until the end tag named reportlayoutoptions is reached; unknown children are
			// skipped whole.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "reportlayoutoptions":
						reader.Read();
						return;

					case "drillbeforeparentaxes":
						DrillBeforeParentAxes.ReadXml(reader, "drillbeforeparentaxes", "axis", s => (Axes)int.Parse(s, CultureInfo.InvariantCulture));
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		#endregion Reading from Xml

		#endregion Methods
	}
}
