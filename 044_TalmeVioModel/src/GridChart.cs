/*
 * Describes a chart built from grid data: its name, a series cap, an area type, an orientation
 * flag and a collection of dimensions. It is saved as a "GridChart" element whose attributes hold
 * the scalar values and whose DimensionsCollection child is handed to Dimensions.ReadXml when
 * read. DeleteExcelChart removes the worksheet chart objects that carry this chart's name.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class GridChart : SerialisableObject
	{
		/// <summary>
		/// The default name is a new GUID in "N" format, which is 32 hex digits with no hyphens.
		/// </summary>
		public GridChart() : this(System.Guid.NewGuid().ToString("N"))
		{
		}
		public GridChart(string chartName)
		{
			this.Dimensions = new GridChartDimensionCollection();
			this.ChartName = chartName;
			this.MaxSeries = 50;
			this.PlotColumnsAsSeries = false;
		}

		public string ChartName { get; private set; }

		public GridChartDimensionCollection Dimensions { get; private set; }

		public int MaxSeries { get; set; }

		public GridChartAreaTypes ChartAreaType { get; set; }

		public bool PlotColumnsAsSeries { get; set; }

		/// <summary>
		/// Whether the chart was built correctly on the last refresh; null until it has been built.
		/// </summary>
		public bool? Result { get; set; }

		/// <summary>
		/// Deletes the sheet's chart objects named after this chart. The Excel window handle is not needed to delete.
		/// </summary>
		public void DeleteExcelChart(Microsoft.Office.Interop.Excel.Worksheet sheet, System.IntPtr hwnd)
		{
			dynamic charts = sheet.ChartObjects(System.Reflection.Missing.Value);
			// Excel collections start at 1. Walking from Count down to 1 means a deletion never
			// shifts the index of a chart still to be visited.
			for (int i = (int)charts.Count; i >= 1; i--)
			{
				dynamic chart = sheet.ChartObjects(i);
				if ((string)chart.Name == ChartName)
					chart.Delete();
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("GridChart");
			writer.WriteAttributeString("ChartObject", ChartName);
			writer.WriteAttributeString("MaxSeries", MaxSeries.ToString());
			// The enum is stored as its integer value and cast back on read, so renumbering
			// GridChartAreaTypes changes the meaning of saved charts.
			writer.WriteAttributeString("Type", ((int)ChartAreaType).ToString());
			writer.WriteAttributeString("PlotColsAsSer", BoolToString(this.PlotColumnsAsSeries));

			this.Dimensions.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override string ToString()
		{
			return $"Chart showing {this.ChartAreaType.ToString()}";
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "GridChart")
				throw new System.Exception("Unexpected Node");

			var empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "ChartObject":
						ChartName = reader.Value;
						break;
					case "MaxSeries":
						// Convert.ToInt32 throws on text that is not numeric, which aborts the
						// whole read.
						MaxSeries = System.Convert.ToInt32(reader.Value);
						break;
					case "Type":
						ChartAreaType = (GridChartAreaTypes)System.Convert.ToInt32(reader.Value);
						break;
					case "PlotColsAsSer":
						PlotColumnsAsSeries = IsTrue(reader.Value);
						break;
				}
			}

			if (empty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "GridChart":
						reader.Read();
						return;

					case "DimensionsCollection":
						Dimensions.ReadXml(reader);
						// The loop continues here instead of reaching the Skip below, so the node
						// the reader lands on after Dimensions.ReadXml is examined rather than
						// skipped.
						continue;
				}

				// Any other node, including unknown elements and whitespace, is skipped.
				reader.Skip();
			}
		}
	}
}
