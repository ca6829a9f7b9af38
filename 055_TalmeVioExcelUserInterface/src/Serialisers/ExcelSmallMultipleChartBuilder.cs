/*
 * Builds small multiple charts whose trendline coefficients come from Excel's LINEST worksheet
 * function. The builder overrides the calculator factory to return a nested calculator that holds
 * the Excel application and a logger. That calculator transforms x and y by trendline type, calls
 * LinEst and passes the result to GetDoublesFromResult. Any exception is logged and gives null.
 */
using System;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	public class ExcelSmallMultipleChartBuilder : SmallMultipleChartBuilder
	{
		private Microsoft.Office.Interop.Excel.Application _app;

		protected TalmeVioLogger _logger;

		public ExcelSmallMultipleChartBuilder(Workbook book, SmallMultipleChart smc, Microsoft.Office.Interop.Excel.Application app) : base(book, smc)
		{
			_app = app;
			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}

		protected override TrendlineCalculator CreateTrendlineCalculator()
		{
			return new ExcelTrendlineCalculator(_app, _logger);
		}

		private class ExcelTrendlineCalculator : TrendlineCalculator
		{
			private Microsoft.Office.Interop.Excel.Application _app;

			protected TalmeVioLogger _logger;

			public ExcelTrendlineCalculator(Microsoft.Office.Interop.Excel.Application app, TalmeVioLogger logger) : base(null)
			{
				_app = app;
				_logger = logger;
			}
			protected override double[] CalculateCoefficients(Trendline trendline, double[] ys, double[] xs, int outputcount)
			{
				try
				{
					double[] yts;
					object xts;

					//http://www.bettersolutions.com/excel/EED019/ZD932016584.htm
					switch (trendline.Type)
					{
						case Trendline.TrendlineTypes.Linear:
							yts = ys;
							// For an order above 1, row i holds x raised to i+1, so LINEST gets
							// one regressor per power. For example, order 2 with xs {2,3} gives
							// rows {2,3} and {4,9}.
							if (trendline.EquationOrder > 1)
							{
								var polynomialArray = new double[trendline.EquationOrder, xs.Length];
								for (var t = 0; t < xs.Length; t++)
								{
									for (var i = 0; i < trendline.EquationOrder; i++)
									{
										polynomialArray[i, t] = MathExtensions.Pow(xs[t], i + 1);
									}
								}
								xts = polynomialArray;
							}
							else
								xts = xs;
							break;
                        // These cases linearise the fit: logarithmic fits y against ln x,
                        // exponential fits ln y against x, and power fits ln y against ln x.
                        case Trendline.TrendlineTypes.Logarithmic:
							yts = ys;
							xts = MathLn(xs);
							break;
                        case Trendline.TrendlineTypes.Exponential:
							yts = MathLn(ys);
							xts = xs;
							break;
                        case Trendline.TrendlineTypes.Power:
							yts = MathLn(ys);
							xts = MathLn(xs);
							break;
						default:
							// This exception is caught below, so unsupported types are logged and
							// return null.
							throw new NotImplementedException();
					}

					// Type.Missing leaves LINEST's const and stats arguments at their defaults.
					var result = _app.WorksheetFunction.LinEst(yts, xts, Type.Missing, Type.Missing);
					return GetDoublesFromResult(outputcount, result);
				}				
				catch (Exception ex)
				{
					_logger.Error(ex, "CalculateCoefficients failed");
					return null;
				}
			}
			private double[] MathLn(double[] nums)
			{
				var result = new double[nums.Length];
				for (var i = 0; i < nums.Length; i++)
				{
					// Math.Log returns negative infinity for zero and NaN for negative input, and
					// these values go to LinEst unchanged.
					result[i] = System.Math.Log(nums[i]);
				}
				return result;
			}
		}
	}
}
