/*
 * Offers a fixed list of chart types in a drop-down list and converts between the chosen entry and
 * the four values that describe a small multiple chart. SetChartType maps incoming values to the
 * nearest entry and selects it without raising AfterSelect. GetChartType reads the selected entry
 * back, so values with no exact entry come back as that entry's values.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Model.Charting;
using CustomChartTypes = TalmeVio.Model.SmallMultipleChart.CustomChartTypes;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Picks the chart type of a small multiple chart: a series type with its marker, or one of
	/// the custom chart types (bump, marimekko, map, business).
	/// </summary>
	public class SmallMultipleChartTypePicker : UserControl
	{
		/// <summary>
		/// Caption is what the combo shows, through ToString; the other four fields are the values
		/// handed out by GetChartType.
		/// </summary>
		private class ChartTypeItem
		{
			public string Caption;
			public CustomChartTypes Custom;
			public SeriesChartType Series;
			public MarkerStyle Marker;
			public MarkerStyleEx MarkerEx;
			public override string ToString() => Caption;
		}

		/// <summary>
		/// Order matters: ChartTypes[0] is the fallback when nothing is selected, and where several
		/// entries match, the first one wins.
		/// </summary>
		private static readonly ChartTypeItem[] ChartTypes =
		{
			new ChartTypeItem { Caption = "Column", Series = SeriesChartType.Column },
			new ChartTypeItem { Caption = "Stacked column", Series = SeriesChartType.StackedColumn },
			new ChartTypeItem { Caption = "Bar", Series = SeriesChartType.Bar },
			new ChartTypeItem { Caption = "Stacked bar", Series = SeriesChartType.StackedBar },
			new ChartTypeItem { Caption = "Line", Series = SeriesChartType.Line },
			new ChartTypeItem { Caption = "Area", Series = SeriesChartType.Area },
			new ChartTypeItem { Caption = "Pie", Series = SeriesChartType.Pie },
			new ChartTypeItem { Caption = "Scatter", Series = SeriesChartType.Point, Marker = MarkerStyle.Circle },
			new ChartTypeItem { Caption = "Bubble", Series = SeriesChartType.Point, Marker = MarkerStyle.Circle, MarkerEx = MarkerStyleEx.Bubble },
			new ChartTypeItem { Caption = "Sized markers", Series = SeriesChartType.Point, Marker = MarkerStyle.Circle, MarkerEx = MarkerStyleEx.VariableSize },
			new ChartTypeItem { Caption = "Coloured markers", Series = SeriesChartType.Point, Marker = MarkerStyle.Circle, MarkerEx = MarkerStyleEx.ZColors },
			new ChartTypeItem { Caption = "Bump", Custom = CustomChartTypes.Bump, Series = SeriesChartType.Line },
			new ChartTypeItem { Caption = "Marimekko", Custom = CustomChartTypes.Marimekko, Series = SeriesChartType.StackedColumn100 },
			new ChartTypeItem { Caption = "Map", Custom = CustomChartTypes.Map, Series = SeriesChartType.Point },
			new ChartTypeItem { Caption = "Business chart", Custom = CustomChartTypes.Business, Series = SeriesChartType.Column },
		};

		private readonly ComboBox _combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		/// <summary>
		/// True while SetChartType changes the selection, so the SelectedIndexChanged handler does
		/// not report that change as the user's.
		/// </summary>
		private bool _setting;

		/// <summary>Raised when the user picks another chart type.</summary>
		public event EventHandler AfterSelect;

		public DataEngine DataEngine { get; set; }
		public Connection Connection { get; set; }

		public SmallMultipleChartTypePicker()
		{
			_combo.Items.AddRange(ChartTypes);
			Controls.Add(_combo);
			_combo.SelectedIndexChanged += (s, e) => { if (!_setting) AfterSelect?.Invoke(this, EventArgs.Empty); };
		}

		/// <summary>Selects the entry matching the chart's type; the closest series entry when none matches exactly.</summary>
		public void SetChartType(CustomChartTypes customType, SeriesChartType seriesType, MarkerStyle marker, MarkerStyleEx markerEx)
		{
			// An entry with the same custom type is tried first, then the same series and extended
			// marker, then the same series alone. For example, Line with Bump finds Bump, while
			// Line with no custom type skips Bump and finds Line. The marker argument takes no
			// part in matching. With no match, item is null and the selection is cleared.
			var item = ChartTypes.FirstOrDefault(i => customType != CustomChartTypes.None && i.Custom == customType)
				?? ChartTypes.FirstOrDefault(i => i.Custom == CustomChartTypes.None && i.Series == seriesType && i.MarkerEx == markerEx)
				?? ChartTypes.FirstOrDefault(i => i.Custom == CustomChartTypes.None && i.Series == seriesType);
			// The flag is reset in finally, so an exception from the combo cannot leave
			// AfterSelect silenced.
			_setting = true;
			try
			{
				_combo.SelectedItem = item;
			}
			finally
			{
				_setting = false;
			}
		}

		/// <summary>The selected entry's types; a plain column chart when nothing is selected.</summary>
		public void GetChartType(out CustomChartTypes customType, out SeriesChartType seriesType, out MarkerStyle marker, out MarkerStyleEx markerEx)
		{
			// A custom entry hands back its own series type; for example, Marimekko yields
			// StackedColumn100.
			var item = _combo.SelectedItem as ChartTypeItem ?? ChartTypes[0];
			customType = item.Custom;
			seriesType = item.Series;
			marker = item.Marker;
			markerEx = item.MarkerEx;
		}
	}
}
