/*
 * Wraps a small-multiple chart's template in chart option view models for colour settings. Changes
 * to the template, area and Y axis options are committed through AcceptEdit straight away and
 * re-raised as this view model's own change. The colour setters write to several axes and accept
 * each one themselves. While they do, _setFromUI is cleared so the Y axis handler stays quiet.
 * ColourPalette copies its list into the template's series colours.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.ViewModel.Charts;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
	/// <summary>
	/// This viewmodel is a helper wrap around the regular chart builder for use with small multiples.
	/// </summary>
	public class SmallMultipleColourSettingsViewModel : ViewModelBase
	{
		private List<Color> _colourPalette;
		private ChartSeriesOptionsViewModel _selectedSeries;
		/// <summary>
		/// False only while AxesLineColor or YAxesLineColor are writing, so the Y axis handler does
		/// not accept or notify on each assignment.
		/// </summary>
		bool _setFromUI = true;

		public SmallMultipleColourSettingsViewModel(ApplicationContext ctx, SmallMultipleChart chart) : base(ctx)
		{
			Chart = chart;
			TemplateOptions = new ChartTemplateOptionsViewModel(ctx, Chart.Template);
			RefLine = new ChartSeriesOptionsViewModel(ctx, Chart.ReferenceInfo.Template);
			TemplateOptions = new ChartTemplateOptionsViewModel(ctx, Chart.Template);
			// Only the TemplateOptions instance stored last carries the handler.
			TemplateOptions.PropertyChanged += TemplateOptions_PropertyChanged;
			AreaOptions = new ChartAreaOptionsViewModel(ctx, Chart.Template.ChartArea);
			AreaOptions.PropertyChanged += AreaOptions_PropertyChanged;
			XAxis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisX);
			YAxis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisY);
			YAxis.PropertyChanged += YAxis_PropertyChanged;
			Y2Axis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisY2);

			// ToList makes a separate list, so this assignment copies the colours back into the
			// template without Clear emptying the source.
			ColourPalette = Chart.Template.SeriesColors.ToList();
		}

		public bool IsBusinessType => Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business;


		private void YAxis_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Commits Y axis edits at once and re-raises them, unless a colour setter is already
			// doing so.
			if (_setFromUI)
			{
				YAxis.AcceptEdit();
				OnPropertyChanged();
			}
		}

		private void AreaOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			AreaOptions.AcceptEdit();
			OnPropertyChanged();
		}

		private void TemplateOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			TemplateOptions.AcceptEdit();
			OnPropertyChanged();
		}

		public IEnumerable<ColorPalette> ColourPalettes => ChartBuilder.ColorPalettes;

		public List<Color> ColourPalette
		{
			get => _colourPalette;
			set
			{
				if (_colourPalette != value)
				{
					_colourPalette = value;

					// Assigning to SeriesColours on every single change seems very inefficient.
					if (!IList.Equals(_colourPalette, Chart.Template.SeriesColors))
					{
						Chart.Template.SeriesColors.Clear();
						Chart.Template.SeriesColors.AddRange(_colourPalette);
						OnPropertyChanged();
					}
				}
			}
		}

		public SmallMultipleChart Chart { get; private set; }

		public ChartAxisOptionsViewModel YAxis { get; private set; }
		protected ChartAxisOptionsViewModel Y2Axis { get; private set; }

		protected ChartAxisOptionsViewModel XAxis { get; private set; }

		public System.Drawing.Color AxesLineColor
		{
			get => XAxis.LineColor;
			set
			{
				_setFromUI = false;
				// The chained assignment gives all three axes one colour, and each axis is then
				// accepted explicitly.
				XAxis.LineColor = YAxis.LineColor = Y2Axis.LineColor = value;

				XAxis.AcceptEdit();
				YAxis.AcceptEdit();
				Y2Axis.AcceptEdit();
				_setFromUI = true;
				OnPropertyChanged();
			}
		}

		public System.Drawing.Color YAxesLineColor
		{
			get => YAxis.LineColor;
			set
			{
				_setFromUI = false;
				YAxis.LineColor = Y2Axis.LineColor = value;

				YAxis.AcceptEdit();
				Y2Axis.AcceptEdit();
				_setFromUI = true;
				OnPropertyChanged();
			}
		}
		public bool ColourByCategory
		{
			get => YAxis.Series.ColourByCategory;
			set
			{
				// Colour by category is stored on the Y axis series, so it is committed through
				// YAxis.
				YAxis.Series.ColourByCategory = value;
				YAxis.AcceptEdit();
				OnPropertyChanged();
			}
		}

		public ChartAreaOptionsViewModel AreaOptions { get; private set; }

		public ChartTemplateOptionsViewModel TemplateOptions { get; private set; }

		public ChartSeriesOptionsViewModel RefLine { get; private set; }

		public ChartSeriesOptionsViewModel SelectedSeries
		{
			get => _selectedSeries;
			set
			{
				if (value != SelectedSeries)
				{
					_selectedSeries = value;
					OnPropertyChanged();
				}
			}
		}

		private void Series_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
		}
	}
}
