/*
 * Describes one chart type offered for small multiple charts: its series type, markers, custom
 * kind, map type, business chart definition, image and value count. The constructor validates the
 * custom and business kinds against each other and looks up a tooltip. The properties are then
 * read by the chart type list.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.ViewModel
{
	public class SmallMultipleChartTypeViewModel : ListItemWithChildrenViewModelBase
	{
		public SmallMultipleChartTypeViewModel(
			ApplicationContext _ctx,
			string chartType,
			SeriesChartType seriestype,
			MarkerStyle markerStyle = MarkerStyle.None,
			MarkerStyleEx markerStyleEx = MarkerStyleEx.None,
			CustomChartTypes customChartType = CustomChartTypes.None,
			string imageName = null, int valueCount = 1,
			JavascriptChartOptions.MapPlotTypes mapType = JavascriptChartOptions.MapPlotTypes.None,
			BusinessChart.ChartDefs busTypeDef = BusinessChart.ChartDefs.None) :
			base(_ctx, chartType, TextResources.GetString(chartType), false, chartType)
		{
			// A Business chart needs a business definition, and any other kind must leave it as
			// None. Either mismatch throws.
			if (customChartType == CustomChartTypes.Business && busTypeDef == BusinessChart.ChartDefs.None)
				throw new ArgumentException("Business Chart Type must be specified.");
			else if (customChartType != CustomChartTypes.Business && busTypeDef != BusinessChart.ChartDefs.None)
				throw new ArgumentException("Business Chart Type must not be specified.");

			// Child items are removed, so this item shows with no children.
			Children.Clear();
			ValueCount = valueCount;
			SeriesChartType = seriestype;
			MarkerStyle = markerStyle;
			MarkerStyleEx = markerStyleEx;
			CustomChartType = customChartType;
			ImageName = imageName ?? chartType;
			MapType = mapType;
			BusinessChartType = busTypeDef;
			// The value count sets the axes: 1 gives Y only, 2 adds X, and 3 or more adds X and Z.
			HasXValues = (ValueCount > 1);
			HasZValues = (ValueCount > 2);

			// Deal with hokeypokey to get bar chart the right way around
			// if a user has set it in a textbox first
			var trimmed = chartType;
			// For business stacked bars a trailing "Bar" is cut before the tooltip key is built,
			// so "WaterfallBar" looks up "Waterfall_Tooltip".
			if (customChartType == CustomChartTypes.Business &&
				seriestype == SeriesChartType.StackedBar &&
				trimmed.EndsWith("Bar"))
				trimmed = trimmed.Substring(0, trimmed.Length - 3);
			trimmed += "_Tooltip";
			var tt = GetString(trimmed);
			// A lookup that returns the key itself is treated as missing, and Tooltip stays as the
			// base set it.
			if (tt != trimmed)
				Tooltip = tt;

		}

		public int ValueCount { get; private set; }

		private string _imageName;
		public string ImageName
		{
			get { return _imageName; }
			internal set
			{
				if (ImageName != value)
				{
					_imageName = value;
					OnPropertyChanged("ImageName");
				}
			}
		}

		public SeriesChartType SeriesChartType { get; private set; }

		public MarkerStyle MarkerStyle { get; private set; }

		public MarkerStyleEx MarkerStyleEx { get; private set; }

		public CustomChartTypes CustomChartType { get; private set; }

		public BusinessChart.ChartDefs BusinessChartType { get; private set; }

		public bool HasXValues { get; internal set; }

		public bool HasZValues { get; internal set; }

		public JavascriptChartOptions.MapPlotTypes MapType { get; private set; }

		public string ZValueCaption
		{
			get
			{
				// Bubble charts label the third value as width, and every other kind labels it as
				// colour.
				var caption = CustomChartType == CustomChartTypes.Bubble ? "width" : "colour";
				return GetString(caption);
			}
		}

		public bool HasHelpLink => CustomChartType == CustomChartTypes.Business;

		/// <summary>
		/// The page anchor is the business chart definition's enum name.
		/// </summary>
		public string HelpLink => "https://www.product.example/help/Message_Charts#" + BusinessChartType.ToString();
	}
}
