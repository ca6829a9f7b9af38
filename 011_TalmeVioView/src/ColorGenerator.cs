/*
 * Maps a value in a min–max range to a color by one of three gradient modes. Segmented picks one
 * of the segment colors by normalized position. Banded picks the color of the first band whose
 * threshold is above the raw value. Smooth blends the start and end colors in HSV, HSL or RGB,
 * after reshaping the position with a center-point curve. DrawGradient renders a gradient preview
 * into a 30-pixel-high bitmap, either by sampling InterpolateColor once per pixel column or by
 * filling equal swatches. Darken, Lighten and TintAndShade shift value or lightness and keep the
 * input's alpha.
 */
using System;
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.View
{
	public static class ColorGenerator
	{
		#region Public Methods

		public static Color InterpolateColor(MinMax minmax, double Value, ColorGradient gradient)
		{
			return InterpolateColor(minmax.Min, minmax.Max, Value, gradient);
		}

		public static Color InterpolateColor(double Min, double Max, double Value, ColorGradient gradient)
		{
			double normalizedValue;

			// An empty range or a NaN value maps to the midpoint 0.5, which avoids dividing by
			// zero and puts such values at the gradient's middle.
			if (Min == Max || double.IsNaN(Value))
			{
				normalizedValue = 0.5;
			}
			else
			{
				// The position is not clamped, so values outside Min–Max give positions below 0 or
				// above 1; Min 10, Max 20, Value 15 gives 0.5.
				normalizedValue = (Value - Min) / (Max - Min);
			}

			switch (gradient.GradientType)
			{
				case ColorGradient.GradientTypes.Segmented:
					if (gradient.SegmentColors.Count == 0)
					{
						return Color.Empty;
					}
					// Truncation splits 0–1 into equal slices, one per color; with 4 colors, 0.6 *
					// 4 = 2.4 gives index 2, while exactly 1.0 gives 4 and is clamped to 3 below,
					// as are out-of-range positions to the first or last color.
					int colordex = (int)(normalizedValue * gradient.SegmentColors.Count);
					if (colordex < 0)
					{
						colordex = 0;
					}
					else if (colordex >= gradient.SegmentColors.Count)
					{
						colordex = gradient.SegmentColors.Count - 1;
					}
					return gradient.SegmentColors[colordex];

				case ColorGradient.GradientTypes.Banded:
					// Banded compares the raw Value, not the normalized position, against
					// ascending thresholds; each band runs from the previous threshold (inclusive,
					// starting at double.MinValue) up to its own (exclusive). With thresholds 10,
					// 20 and colors A, B, C, value 5 gives A, 15 gives B, and 25 falls through to
					// C; the second clause matches a value equal to two consecutive equal
					// thresholds.
					double lastBandValue = double.MinValue;
					double thisBandValue;
					int nbc;
					for (nbc = 0; nbc < gradient.BandValues.Count && nbc < gradient.SegmentColors.Count; nbc++)
					{
						thisBandValue = gradient.BandValues[nbc].Value;
						if ((Value >= lastBandValue && Value < thisBandValue) || (Value == lastBandValue && Value == thisBandValue))
						{
							return gradient.SegmentColors[nbc];
						}
						lastBandValue = thisBandValue;
					}
					return gradient.SegmentColors[gradient.SegmentColors.Count - 1];

				case ColorGradient.GradientTypes.Smooth:
				default:
					// Reshapes the position before blending, so the midpoint of the range can land
					// nearer one end color.
					AdjustCenterPoint(gradient, ref normalizedValue);

					if (gradient.ColorSystem == ColorSystem.HSV)
					{
						HSVColor startHSV = HueColorTranslator.ToHSV(gradient.StartColor);
						HSVColor endHSV = HueColorTranslator.ToHSV(gradient.EndColor);

						// Hue is blended linearly as a plain number, so it travels directly
						// between the two hue values rather than around the color wheel.
						double h = startHSV.H + (endHSV.H - startHSV.H) * normalizedValue;
						double s = startHSV.S + (endHSV.S - startHSV.S) * normalizedValue;
						double v = startHSV.V + (endHSV.V - startHSV.V) * normalizedValue;

						return HueColorTranslator.ToRGB(new HSVColor(h, s, v));
					}
					else if (gradient.ColorSystem == ColorSystem.HSL)
					{
						HSLColor startHSL = HueColorTranslator.ToHSL(gradient.StartColor);
						HSLColor endHSL = HueColorTranslator.ToHSL(gradient.EndColor);

						double h = startHSL.H + (endHSL.H - startHSL.H) * normalizedValue;
						double s = startHSL.S + (endHSL.S - startHSL.S) * normalizedValue;
						double l = startHSL.L + (endHSL.L - startHSL.L) * normalizedValue;

						return HueColorTranslator.ToRGB(new HSLColor(h, s, l));
					}
					else
					{
						double r = gradient.StartColor.R + (gradient.EndColor.R - gradient.StartColor.R) * normalizedValue;
						double g = gradient.StartColor.G + (gradient.EndColor.G - gradient.StartColor.G) * normalizedValue;
						double b = gradient.StartColor.B + (gradient.EndColor.B - gradient.StartColor.B) * normalizedValue;

						// Channels are truncated to int, so 127.9 becomes 127.
						return Color.FromArgb((int)r, (int)g, (int)b);
					}
			}
		}

		/// <summary>
		/// Every case keeps 0 at 0 and 1 at 1 and bends only the middle: Low follows a quarter
		/// circle, giving 0.5 → √0.75 ≈ 0.866; High mirrors it, giving 0.5 → 0.134; MidLow adds a
		/// sine bump of at most 0.25, giving 0.5 → 0.75; MidHigh subtracts it, giving 0.5 → 0.25.
		/// Any other center leaves the position linear.
		/// </summary>
		private static void AdjustCenterPoint(ColorGradient gradient, ref double distance)
		{
			switch (gradient.Center)
			{
				case ColorGradient.CenterPoint.Low:
					distance = Math.Sqrt(1 - Math.Pow(1 - distance, 2));
					break;

				case ColorGradient.CenterPoint.High:
					distance = -(Math.Sqrt(1 - Math.Pow(distance, 2)) - 1);
					break;

				case ColorGradient.CenterPoint.MidLow:
					distance = distance + Math.Sin(distance * Math.PI) * 0.25;
					break;

				case ColorGradient.CenterPoint.MidHigh:
					distance = distance - Math.Sin(distance * Math.PI) * 0.25;
					break;

				default:
					break;
			}
		}

		public static System.Drawing.Bitmap DrawGradient(ColorGradient gradient, System.Drawing.Size size)
		{
			int Width = size.Width;
			// The height is fixed at 30 whatever size.Height says, to match the 30-pixel lines the
			// helper draws.
			System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, 30);

			switch (gradient.GradientType)
			{
				case ColorGradient.GradientTypes.Smooth:
				case ColorGradient.GradientTypes.Segmented:
					double min = 0; //Always 0 - 1.0
					double max = 1.0;
					// One sample per pixel column; a width of 200 gives a step of 0.005.
					double step = (max - min) / Width;

					using (var g = System.Drawing.Graphics.FromImage(bmp))
					{
						int y = 0;
						DrawGradient(min, max, step, gradient, g, y);
					}
					break;

				case ColorGradient.GradientTypes.Banded:
					// Banded draws flat swatches because its colors depend on raw band thresholds,
					// not on a 0–1 position.
					DrawBandedGradient(gradient, Width, bmp);
					break;

				default:
					throw new ArgumentException("Invalid GradientType");
			}
			return bmp;
		}

		private static void DrawBandedGradient(ColorGradient gradient, int Width, System.Drawing.Bitmap bmp)
		{
			if (gradient.SegmentColors.Count > 0)
			{
				// Integer division: a width of 100 with 3 colors gives 33-pixel swatches, and the
				// rightmost column stays unpainted.
				int swatchWidth = Width / gradient.SegmentColors.Count;
				int height = bmp.Height;
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
				{
					for (int scdex = 0; scdex < gradient.SegmentColors.Count; scdex++)
					{
						using (System.Drawing.SolidBrush mySolidBrush = new System.Drawing.SolidBrush(gradient.SegmentColors[scdex]))
						{
							g.FillRectangle(mySolidBrush, swatchWidth * scdex, 0, swatchWidth, height);
						}
					}
				}
			}
		}

		private static void DrawGradient(double min, double max, double step, ColorGradient grad, System.Drawing.Graphics g, int y)
		{
			int x = 0;
			// Because min and max are passed straight to InterpolateColor as 0 and 1, each i is
			// already the normalized position; each sample draws a one-pixel vertical line and
			// then moves x right by one.
			for (double i = min; i <= max; i += step)
			{
				using (System.Drawing.Pen myPen = new System.Drawing.Pen(ColorGenerator.InterpolateColor(min, max, i, grad)))
				{
					g.DrawLine(myPen, x, y, x, y + 30); //height
				}
				x += 1;
			}
		}

		public static Color Dark(Color c)
		{
			return Darken(c, 10.0);
		}

		public static Color DarkDark(Color c)
		{
			return Darken(c, 20.0);
		}

		/// <summary>
		/// Amount is in percent of HSV value, so 10 lowers V by 0.1, floored at 0; the alpha is
		/// captured first and reapplied whenever the input is not fully opaque.
		/// </summary>
		public static Color Darken(Color c, double amount)
		{
			byte bAlpha = c.A;
			HSVColor hsv = HueColorTranslator.ToHSV(c);
			double newv = Math.Max(0.0, hsv.V - (amount / 100.0));
			c = HueColorTranslator.ToRGB(new HSVColor(hsv.H, hsv.S, newv));
			if (bAlpha != 255)
			{
				c = System.Drawing.Color.FromArgb(bAlpha, c);
			}
			return c;
		}

		public static Color Light(Color c)
		{
			return Lighten(c, 10.0);
		}

		public static Color LightLight(Color c)
		{
			return Lighten(c, 20.0);
		}

		/// <summary>
		/// Works like Darken but raises HSL lightness by amount/100, capped at 1.
		/// </summary>
		public static Color Lighten(Color c, double amount)
		{
			byte bAlpha = c.A;
			HSLColor hsl = HueColorTranslator.ToHSL(c);
			double newl = Math.Min(1.0, hsl.L + (amount / 100.0));
			c = HueColorTranslator.ToRGB(new HSLColor(hsl.H, hsl.S, newl));
			if (bAlpha != 255)
			{
				c = System.Drawing.Color.FromArgb(bAlpha, c);
			}
			return c;
		}

		/// <summary>
		/// A positive amount moves lightness proportionally toward 1 and a negative one toward 0: L
		/// 0.4 with 0.5 gives 0.4 + 0.6 * 0.5 = 0.7, and with -0.5 gives 0.4 - 0.2 = 0.2. Zero
		/// returns the input unchanged, and the clamp keeps out-of-range amounts within 0–1.
		/// </summary>
		public static Color TintAndShade(Color c, double amount) // Amount is between -1.0 and 1.0
		{
			if (amount == 0.0)
			{
				return c;
			}
			byte bAlpha = c.A;
			HSLColor hsl = HueColorTranslator.ToHSL(c);

			double newLuminosity;
			if (amount > 0.0)
			{
				newLuminosity = hsl.L + ((1 - hsl.L) * amount);
			}
			else
			{
				newLuminosity = hsl.L + (hsl.L * amount);
			}
			newLuminosity = NumericExtensions.Clamp(newLuminosity, 0.0, 1.0);

			c = HueColorTranslator.ToRGB(new HSLColor(hsl.H, hsl.S, newLuminosity));
			if (bAlpha != 255)
			{
				c = System.Drawing.Color.FromArgb(bAlpha, c);
			}
			return c;
		}

		#endregion
	}
}
