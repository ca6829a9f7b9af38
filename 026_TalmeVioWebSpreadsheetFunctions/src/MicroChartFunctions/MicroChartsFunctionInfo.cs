using System.Linq;
using System.Drawing;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	///     Class containing the third-party Microchart that this microchart function is a part of, and the arguments for the associated microchart function.
	/// </summary>
	public class MicroChartsFunctionInfo
	{
    #region FIELDS

    /// <summary>
    ///     Store the value count.
    /// </summary>
    public int ValueCount;

    /// <summary>
    ///     Store the Length of the MicroChart.
    /// </summary>
    public float Length;

    /// <summary>
    ///     Store the FunctionType of the MicroChart.
    /// </summary>
    public MicroChartsFunctionType FunctionType;

    /// <summary>
    ///     Store the Factor MicroChart Scale.
    /// </summary>
    public float ScaleFactor;
		
		/// <summary>
		///     Store the Size of the MicroChart.
		/// </summary>
		public SizeF Size;


    /// <summary>
    /// Where the chart comes from; the constructors without a source argument set Microcharts.
    /// </summary>
    public MicroChartsFunctionSource Source;
    public MicroChartRenderHandler Renderer;

    #endregion



    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    /// <param name="valueCount">The valuecount parameter</param>
    /// <param name="length">The length parameter</param>
    /// <param name="scaleFactor">The scale factor for the render</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType, int valueCount, float length,
            float scaleFactor)
            : this(functionType, valueCount, length, scaleFactor, MicroChartsFunctionSource.Microcharts)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    /// <param name="valueCount">The valuecount parameter</param>
    /// <param name="length">The length parameter</param>
    /// <param name="scaleFactor">The scale factor for the render</param>
    /// <param name="source">Where is the microchart being generated from</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType, int valueCount, float length,
      float scaleFactor, MicroChartsFunctionSource source)
    {
      // Size starts empty, which MeasureMicroChart reads as "not yet measured".
      ValueCount = valueCount;
      FunctionType = functionType;
      Length = length;
      ScaleFactor = scaleFactor;
      Size = SizeF.Empty;
      Source = source;
    }

    /// <summary>
    /// Constructor. Uses defaults for all the optional function arguments.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType)
      : this(functionType, MicroChartsFunctionSource.Microcharts)
    {
    }

    /// <summary>
    /// Constructor. Uses defaults for all the optional function arguments.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    /// <param name="source">Where are these micro charts coming from?</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType, MicroChartsFunctionSource source)
    {
      // Defaults for a chart with no optional arguments: no values, zero length and a scale of 1
      // so that rendering is not scaled.
      FunctionType = functionType;
      ValueCount = 0;
      Length = 0;
      ScaleFactor = 1.0f;
      Size = SizeF.Empty;
      Source = source;
    }



    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    /// <param name="valueCount">The valuecount parameter</param>
    /// <param name="length">The length parameter</param>
    /// <param name="scaleFactor">The scale factor for the render</param>
    /// <param name="size">The Size that the micro chart.</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType, int valueCount, float length,
      float scaleFactor, SizeF size)
      : this(functionType, valueCount, length, scaleFactor, size, MicroChartsFunctionSource.Microcharts)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="functionType">The type of function that supports the microchart</param>
    /// <param name="valueCount">The valuecount parameter</param>
    /// <param name="length">The length parameter</param>
    /// <param name="scaleFactor">The scale factor for the render</param>
    /// <param name="size">The Size that the micro chart.</param>
    /// <param name="source">Where are these micro charts coming from?</param>
    public MicroChartsFunctionInfo(MicroChartsFunctionType functionType, int valueCount, float length,
            float scaleFactor, SizeF size, MicroChartsFunctionSource source)
    {
      // Takes an already measured size, so MeasureMicroChart will not measure this info again
      // unless the size is empty.
      ValueCount = valueCount;
      FunctionType = functionType;
      Length = length;
      ScaleFactor = scaleFactor;
      Size = size;
      Source = source;
    }
	}
}
