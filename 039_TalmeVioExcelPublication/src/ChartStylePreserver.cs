using System;
using MSExcel=Microsoft.Office.Interop.Excel;
using MSOffice=Microsoft.Office.Core;
using Microsoft.VisualBasic;

namespace TalmeVio.Excel.Publication
{
	public partial class ChartStylePreserver : System.IDisposable
	{
		/// <summary>
		/// Holds the shape whose chart styling is stored on construction and restored on Dispose.
		/// </summary>
		private MSExcel.Shape _shape;
		private FormatPreserver _chartareaFormat;
		private FormatPreserver _plotareaFormat;
		private AxisStylePreserver _valAxStyle;
		private AxisStylePreserver _catAxStyle;
		private TitlePreserver _chartTitle;
		/// <summary>
		/// Properties are captured at once, so create this before changing the chart.
		/// </summary>
		public ChartStylePreserver(MSExcel.Shape shape)
		{
			this._shape = shape;
			StoreProperties();
		}
		/// <summary>
		/// Dispose restores the stored styling, so a using block puts the chart back on exit.
		/// </summary>
		public void Dispose()
		{
			RestoreProperties();
		}
		class TitlePreserver
		{
			public TitlePreserver()
			{
			}
			public void StoreProperties(MSExcel.ChartTitle title)
			{
			}
		}
		class FormatPreserver
		{
			private FillPreserver _fill;
			private LinePreserver _line;
			public FormatPreserver()
			{
			}
		}
		class FillPreserver
		{
			/// <summary>
			/// Nullable so a colour that was never read can be told apart from a real RGB value.
			/// </summary>
			private int? _foreColorRgb;
			private int? _backColorRgb;
			public FillPreserver()
			{
			}
		}
		class LinePreserver
		{
			private int? _foreColorRgb;
			private int? _backColorRgb;
			public LinePreserver()
			{
			}
		}
		class AxisStylePreserver
		{
			private FormatPreserver _majGrid;
			private FormatPreserver _minGrid;
			private bool _axisDeleted;
			public AxisStylePreserver()
			{
			}
		}
	}
}
