/*
 * Captures a chart shape's fill and line colours, axis presence, gridlines and title text when
 * constructed, and writes them back on Dispose, so code inside a using block can change the chart
 * and then have its look put back. The constructor reads, in turn, the chart area, plot area,
 * value axis, category axis and title, each into a small nested preserver. Dispose hands the chart
 * to each preserver in the same order. Both passes read _shape.Chart afresh, so the shape must
 * still hold a chart when Dispose runs.
 */
using System;
using MSExcel=Microsoft.Office.Interop.Excel;
using MSOffice=Microsoft.Office.Core;
using Microsoft.VisualBasic;

namespace TalmeVio.Excel.Publication
{
	public partial class ChartStylePreserver : System.IDisposable
	{
		private MSExcel.Shape _shape;
		private FormatPreserver _chartareaFormat;
		private FormatPreserver _plotareaFormat;
		private AxisStylePreserver _valAxStyle;
		private AxisStylePreserver _catAxStyle;
		private TitlePreserver _chartTitle;
		public ChartStylePreserver(MSExcel.Shape shape)
		{
			this._shape = shape;
			StoreProperties();
		}
		public void Dispose()
		{
			RestoreProperties();
		}

		// XlAxisType
		private const int xlCategory = 1;
		private const int xlValue = 2;

		private void StoreProperties()
		{
			dynamic chart = _shape.Chart;
			_chartareaFormat = new FormatPreserver();
			_chartareaFormat.Store(chart.ChartArea.Format);
			_plotareaFormat = new FormatPreserver();
			_plotareaFormat.Store(chart.PlotArea.Format);
			_valAxStyle = new AxisStylePreserver();
			_valAxStyle.Store(chart, xlValue);
			_catAxStyle = new AxisStylePreserver();
			_catAxStyle.Store(chart, xlCategory);
			_chartTitle = new TitlePreserver();
			// Title text is stored only when the chart has a title; a TitlePreserver that stored
			// nothing returns at once from Restore.
			if (chart.HasTitle)
				_chartTitle.StoreProperties(chart.ChartTitle);
		}

		private void RestoreProperties()
		{
			dynamic chart = _shape.Chart;
			_chartareaFormat.Restore(chart.ChartArea.Format);
			_plotareaFormat.Restore(chart.PlotArea.Format);
			_valAxStyle.Restore(chart, xlValue);
			_catAxStyle.Restore(chart, xlCategory);
			_chartTitle.Restore(chart);
		}
		class TitlePreserver
		{
			public TitlePreserver()
			{
			}
			private string _text;
			public void StoreProperties(MSExcel.ChartTitle title)
			{
				// Text is read late-bound; a title whose text reads as null is later treated the
				// same as no title.
				_text = ((dynamic)title).Text;
			}
			/// <summary>Puts back the stored title; a chart that had none is left as it is.</summary>
			public void Restore(dynamic chart)
			{
				if (_text == null)
					return;
				// HasTitle is set before the text is written so that ChartTitle exists; this also
				// turns a title back on if it was removed in the meantime.
				chart.HasTitle = true;
				chart.ChartTitle.Text = _text;
			}
		}
		class FormatPreserver
		{
			private FillPreserver _fill;
			private LinePreserver _line;
			public FormatPreserver()
			{
			}
			public void Store(dynamic format)
			{
				_fill = new FillPreserver();
				_fill.Store(format.Fill);
				_line = new LinePreserver();
				_line.Store(format.Line);
			}
			public void Restore(dynamic format)
			{
				_fill.Restore(format.Fill);
				_line.Restore(format.Line);
			}
		}
		class FillPreserver
		{
			/// <summary>
			/// Both fields stay null until Store runs, and Store always fills both, so the HasValue
			/// checks in Restore skip only when Store was never called.
			/// </summary>
			private int? _foreColorRgb;
			private int? _backColorRgb;
			public FillPreserver()
			{
			}
			public void Store(dynamic fillOrLine)
			{
				_foreColorRgb = (int)fillOrLine.ForeColor.RGB;
				_backColorRgb = (int)fillOrLine.BackColor.RGB;
			}
			public void Restore(dynamic fillOrLine)
			{
				if (_foreColorRgb.HasValue)
					fillOrLine.ForeColor.RGB = _foreColorRgb.Value;
				if (_backColorRgb.HasValue)
					fillOrLine.BackColor.RGB = _backColorRgb.Value;
			}
		}
		/// <summary>
		/// Stores and restores colours the same way as FillPreserver; FormatPreserver uses it on
		/// the Line part of a format.
		/// </summary>
		class LinePreserver
		{
			private int? _foreColorRgb;
			private int? _backColorRgb;
			public LinePreserver()
			{
			}
			public void Store(dynamic fillOrLine)
			{
				_foreColorRgb = (int)fillOrLine.ForeColor.RGB;
				_backColorRgb = (int)fillOrLine.BackColor.RGB;
			}
			public void Restore(dynamic fillOrLine)
			{
				if (_foreColorRgb.HasValue)
					fillOrLine.ForeColor.RGB = _foreColorRgb.Value;
				if (_backColorRgb.HasValue)
					fillOrLine.BackColor.RGB = _backColorRgb.Value;
			}
		}
		class AxisStylePreserver
		{
			private FormatPreserver _majGrid;
			private FormatPreserver _minGrid;
			/// <summary>
			/// True when the chart had no axis of this type at store time; then no gridlines are
			/// stored, and Restore removes the axis.
			/// </summary>
			private bool _axisDeleted;
			public AxisStylePreserver()
			{
			}
			public void Store(dynamic chart, int axisType)
			{
				// HasAxis takes an argument, so it is read through its get_HasAxis accessor under
				// late binding.
				_axisDeleted = !(bool)chart.get_HasAxis(axisType);
				if (_axisDeleted)
					return;
				dynamic axis = chart.Axes(axisType);
				// A FormatPreserver is kept only for gridlines that exist, so a null field later
				// means no gridlines, and Restore switches them off.
				if (axis.HasMajorGridlines)
				{
					_majGrid = new FormatPreserver();
					_majGrid.Store(axis.MajorGridlines.Format);
				}
				if (axis.HasMinorGridlines)
				{
					_minGrid = new FormatPreserver();
					_minGrid.Store(axis.MinorGridlines.Format);
				}
			}
			/// <summary>Deletes or brings back the axis as it was, and puts its gridlines' formats back.</summary>
			public void Restore(dynamic chart, int axisType)
			{
				// The middle argument is the axis group, left as Type.Missing; the last argument
				// turns the axis on or off.
				chart.set_HasAxis(axisType, Type.Missing, !_axisDeleted);
				if (_axisDeleted)
					return;
				dynamic axis = chart.Axes(axisType);
				// The flag is set before the format is restored so that the gridlines object
				// exists when its colours are written.
				axis.HasMajorGridlines = _majGrid != null;
				if (_majGrid != null)
					_majGrid.Restore(axis.MajorGridlines.Format);
				axis.HasMinorGridlines = _minGrid != null;
				if (_minGrid != null)
					_minGrid.Restore(axis.MinorGridlines.Format);
			}
		}
	}
}
