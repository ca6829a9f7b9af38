using System;
using System.Drawing;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	///     Class containing the details passed to the MicroChartHost.OnMicroChartAdded.
	/// </summary>
	public class MicroChartAddedEventArgs : EventArgs
	{
		#region Private Variables

		/// <summary>
		///     Store the MicroChartFunctionsManager sheet name in which this micro chart was created.
		/// </summary>
		private string m_SheetName;

		/// <summary>
		///     Store the Column that this MicroChart is created in
		/// </summary>
		private int m_Column;

		/// <summary>
		///     Store the Row that this MicroChart is created in
		/// </summary>
		private int m_Row;

		/// <summary>
		///     Store the this FunctionInfo that define this MicroChart type.
		/// </summary>
		private MicroChartsFunctionInfo m_FunctionInfo;
		#endregion

		internal MicroChartAddedEventArgs(string sheetname, int Column, int Row, MicroChartsFunctionInfo functionInfo)
		{
			this.m_SheetName = sheetname;
			this.m_Column = Column;
			this.m_Row = Row;
			this.m_FunctionInfo = functionInfo;

    }

		#region Public Properties

		/// <summary>
		///     The MicroChartFunctionsManager sheet name in which this micro chart was created.
		/// </summary>
		public string SheetName {
			get {
				return this.m_SheetName;
			}
		}

		/// <summary>
		///     Column that this MicroChart is created in
		/// </summary>
		public int Column {
			get {
				return this.m_Column;
			}
		}

		/// <summary>
		///     Row that this MicroChart is created in
		/// </summary>
		public int Row {
			get {
				return this.m_Row;
			}
		}

		/// <summary>
		///     The FunctionInfo that define this MicroChart type.
		/// </summary>
		public MicroChartsFunctionInfo FunctionInfo {
			get {
				return this.m_FunctionInfo;
			}
			set {
				this.m_FunctionInfo = value;
			}
		}



    #endregion

    internal void MeasureMicroChart( SpreadsheetGear.IRange cell, int Dpi, SizeF size)
    {

      // Sizing runs once per info: a non-empty Size means it was already measured, so the font and
      // DPI are not applied again.
      if( FunctionInfo.Size != SizeF.Empty)
      {
        return;
      }
      // Converts pixels to points, e.g. at 96 DPI one pixel is 0.75 pt; a Dpi of zero would make
      // this infinite.
      float ptsPerPixel = 72f / Dpi;
      SizeF sizeFOfMicroChart = MicroChartRenderer.GetMicrochartSize(  FunctionInfo.FunctionType, FunctionInfo.ValueCount,   FunctionInfo.Length, FunctionInfo.ScaleFactor,  (float)cell.Font.Size, ptsPerPixel, size );

      
      // Text turned a quarter turn on either side draws the chart sideways, so width and height
      // swap; other angles keep the measured size.
      switch (cell.Orientation)
      {
        case 90:
          case -90:
          case 270:
          sizeFOfMicroChart = new SizeF(sizeFOfMicroChart.Height, sizeFOfMicroChart.Width);
          break;
      }


      // A new info replaces the old one rather than setting Size on it, so Source and Renderer
      // fall back to the constructor's values and are not carried over.
      m_FunctionInfo = new MicroChartsFunctionInfo(FunctionInfo.FunctionType, FunctionInfo.ValueCount, FunctionInfo.Length, FunctionInfo.ScaleFactor, sizeFOfMicroChart);

    }
	}
}
