using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using SpreadsheetGear;
using TalmeVio.Web.SpreadsheetFunctions;
using Color = System.Drawing.Color;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// This class handles the preparation of a databar based on whatever cell value and colours are supplied
    /// </summary>
    public static class DatabarSerialiser
    {
        /// <summary>
        /// The direction of a databar, i.e. how it's drawn
        /// </summary>
        private enum DataBarDriection
        {
            /// <summary>
            /// All values are positive
            /// </summary>
            Positive,

            /// <summary>
            /// Values are all negative
            /// </summary>
            Negative,

            /// <summary>
            /// Values are both positive and negative
            /// </summary>
            Both
        }

        /// <summary>
        /// Renders an image based on a set of colours, supplied and then specific to each bar instance
        /// </summary>
        /// <param name="fillColor">The main color of the bar</param>
        /// <param name="borderColor">The border color of the bar (can be transparent)</param>
        /// <param name="axisColor">The colour of the axis that the data bar is displayed on</param>
        /// <param name="gradientFill">True if is gradient fill, solid if false</param>
        /// <param name="isNegative">True if the value being represented is negative, false if positive</param>
        /// <param name="axisPosition">The position of an axis (if any) that the data bars are drawn in.</param>
        /// <param name="width">The width of the bar in pixels</param>
        /// <param name="height">The height of the bar in pixels</param>
        /// <returns>A bitmap to use in a background image</returns>
        public static Bitmap Render(Color fillColor, Color borderColor,  Color axisColor, bool gradientFill, bool isNegative, char axisPosition, int width, int height)
        {
            // The caller owns and disposes the bitmap; width and height must be positive or the
            // Bitmap constructor throws.
            Bitmap bm = new Bitmap(width, height);

            using (Graphics renderer = Graphics.FromImage(bm))
            {
                if (gradientFill)
                {
                    // The gradient runs left to right; for negative bars it is reversed so the
                    // full colour sits at the axis on the right.
                    Color color0 = (isNegative) ? Color.White : fillColor;
                    Color color1 = (isNegative) ? fillColor : Color.White;

                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, width, height), color0, color1, LinearGradientMode.Horizontal))
                    {
                        renderer.FillRectangle(br, 0, 0, width, height);
                    }
                }
                else
                {
                    using (SolidBrush br = new SolidBrush(fillColor))
                    {
                        renderer.FillRectangle(br, 0, 0, width, height);
                    }
                }

                // Color.Empty means no border; the caller passes Empty when the bar border is not
                // solid.
                if (borderColor != System.Drawing.Color.Empty)
                {
                    using (Pen pn = new Pen(borderColor))
                    {
                        // The rectangle is one pixel smaller than the image so the right and
                        // bottom edges fall inside it.
                        renderer.DrawRectangle(pn, 0, 0, width - 1, height - 1);
                    }
                }

                // Any other axis character, such as 'x', draws no axis line.
                if (axisPosition == 'l' || axisPosition == 'r')
                {
                    using (Pen pn = new Pen(axisColor))
                    {
                        pn.DashStyle = DashStyle.Dash;
                        if (axisPosition == 'l')
                        {
                            renderer.DrawLine(pn, 0, 0, 0, height - 1);
                        }
                        else
                        {
                            renderer.DrawLine(pn, width - 1, 0, width - 1, height - 1);
                        }
                    }
                }
            }

            return bm;
        }

        /// <summary>
        /// Renders an image based on a set of colours, supplied and then specific to each bar instance
        /// </summary>
        /// <param name="func">The current function runtime (gives access to functions)</param>
        /// <param name="condition">The condition to evaluate</param>
        /// <param name="bar">The bar to render</param>
        /// <param name="Value">The value of the cell containing the conditional format (supports null)</param>
        /// <param name="width">The width of the bar in pixels</param>
        /// <param name="height">The height of the bar in pixels</param>
        /// <param name="style">The dictionary to use to add CSS style differences from the norm</param>
        /// <param name="supportsDataUrl">Whether data URLs etc can be supported for background images</param>
        public static void Render(FunctionRuntime func, SpreadsheetGear.IFormatCondition condition, SpreadsheetGear.IDatabar bar, Object Value, int width, int height, Dictionary<string, string> style, bool supportsDataUrl)
        {
            // Non-double values, including null, text and errors, draw no bar and leave the style
            // untouched.
            if (Value is double)
            {
                DatabarSerialiser.Render(func, condition, bar, (double)Value, width, height, style, supportsDataUrl);
            }
        }

        /// <summary>
        /// Renders an image based on a set of colours, supplied and then specific to each bar instance
        /// </summary>
        /// <param name="func">The current function runtime (gives access to functions)</param>
        /// <param name="condition">The condition to evaluate</param>
        /// <param name="bar">The bar to render</param>
        /// <param name="Value">The double value of the cell containing the conditional format</param>
        /// <param name="width">The width of the bar in pixels</param>
        /// <param name="height">The height of the bar in pixels</param>
        /// <param name="style">The dictionary to use to add CSS style differences from the norm</param>
        /// <param name="supportsDataUrl">Whether data URLs etc can be supported for background images</param>
        public static void Render(FunctionRuntime func, SpreadsheetGear.IFormatCondition condition, SpreadsheetGear.IDatabar bar, double Value, int width, int height, Dictionary<string, string> style, bool supportsDataUrl)
        {
            double localMinValue = func.GetConditionValue(condition.AppliesTo, bar.MinPoint);
            double localMaxValue = func.GetConditionValue(condition.AppliesTo, bar.MaxPoint);

            // An automatic minimum starts the bars at zero when all values are positive
            if (localMinValue > 0 && bar.MinPoint.Type == ConditionValueTypes.AutomaticMinimum)
            {
                localMinValue = 0;
            }
            // An automatic maximum ends the bars at zero when all values are negative
            if (localMaxValue < 0 && bar.MaxPoint.Type == ConditionValueTypes.AutomaticMaximum)
            {
                localMaxValue = 0;
            }

            // Only display when a range difference exists
            if (localMinValue == localMaxValue)
                return;

            // The negative colour is used only when the value is negative and the negative format
            // asks for its own colour; otherwise the positive bar colour applies.
            Color clrFill = ((Value < 0 && bar.NegativeBarFormat.ColorType == DataBarNegativeColorType.Color) ? bar.NegativeBarFormat.Color.Color : bar.BarColor.Color).ToNetColor();
            Color clrBorder = System.Drawing.Color.Empty;
            if (bar.BarBorder.Type == DataBarBorderType.Solid)
            {
                clrBorder = ((Value < 0 && bar.NegativeBarFormat.BorderColorType == DataBarNegativeColorType.Color) ? bar.NegativeBarFormat.BorderColor.Color : bar.BarBorder.Color.Color).ToNetColor();
            }

            /* The axis position can vary the min and max values I the data bar range even when the value stays the same,
             * but the +/- direction depends on negative and postive cell values. */
            switch (bar.AxisPosition)
            {
                case DataBarAxisPosition.Midpoint:
                    // Midpoint makes the range symmetric about zero, e.g. min -2 and max 10 become
                    // -10 to 10, so the axis sits at the centre.
                    localMaxValue = Math.Max(Math.Abs(localMinValue), Math.Abs(localMaxValue));
                    localMinValue = localMaxValue * -1;
                    break;
                case DataBarAxisPosition.None:
                    {
                        // With no axis, a mixed range is folded onto 0..max|value| and the value
                        // taken as absolute, so e.g. -5 in -8..4 draws as 5 of 8.
                        if (localMinValue < 0 && localMaxValue > 0)
                        {
                            localMaxValue = Math.Max(Math.Abs(localMinValue), Math.Abs(localMaxValue));
                            // NaN never compares below 0, so this guard cannot change the result
                            // once inside this branch.
                            if (!double.IsNaN(localMinValue))       // Can set to zero to if was meaningful value
                                localMinValue = 0;
                        }
                        Value = Math.Abs(Value);
                    }
                    break;
            }

            // The bar length depends on max - min, and value and must be clamped
            Value = Value.Clamp(localMinValue, localMaxValue);

            DataBarDriection direction;
            if (localMinValue < 0)
            {
                if (localMaxValue > 0)
                {
                    direction = DataBarDriection.Both;
                }
                else
                {
                    direction = DataBarDriection.Negative;
                }
            }
            else
            {
                direction = DataBarDriection.Positive;
            }

            // Two pixels are left above and below the bar, matching the 3px vertical background
            // offset.
            int barHeight = height - 4;
            int barLength;
            char axisPosition;
            string offset;
            bool reverseGradient = false;

            if (direction == DataBarDriection.Both)
            {
                // E.g. range -10..10 in 100px: value -3 gives a 15px bar and the axis at 50px, so
                // the bar is placed at 35px and ends on the axis.
                barLength = (int)(Math.Round(Math.Abs(Value) / (localMaxValue - localMinValue) * width));  // Bar length
                int zeroPx = (int)(Math.Round(Math.Abs(localMinValue) / (localMaxValue - localMinValue) * width));  // Axis position
                if (Value < 0)
                {
                    axisPosition = 'r';
                    offset = (zeroPx - barLength) + "px 3px";
                    reverseGradient = true;
                }
                else
                {
                    axisPosition = 'l';
                    // The positive bar starts one pixel left of the axis so its drawn axis line
                    // overlaps the negative side's.
                    barLength++; // Push an extra pixel (will be overflowing hidden)
                    offset = (zeroPx - 1) + "px 3px";
                }
            }
            else if (direction == DataBarDriection.Negative)
            {
                // E.g. range -10..-2 in 80px with value -6: |(-6)-(-2)| / 8 * 80 = 40px, anchored
                // to the right edge.
                barLength = (int)(Math.Round(Math.Abs(Value - localMaxValue) / (localMaxValue - localMinValue) * width));
                axisPosition = 'x';
                offset = "100% 3px";
                reverseGradient = true;
            }
            else
            {
                // E.g. range 0..10 in 50px with value 4: 4/10 * 50 = 20px, drawn from the left
                // edge.
                barLength = (int)(Math.Round(Math.Abs(Value - localMinValue) / (localMaxValue - localMinValue) * width));
                axisPosition = 'x';
                offset = "0% 3px";
            }

            // A bar rounded to zero pixels, or a cell under 5px high, gets no image at all.
            if (barHeight <= 0 || barLength <= 0)
            {
                return;
            }

            if (supportsDataUrl)
            {
                // render bitmap and convert to base64 encoded PNG
                using (Bitmap bm = Render(clrFill,clrBorder,bar.AxisColor.Color.ToNetColor(),bar.BarFillType == DataBarFillType.Gradient,reverseGradient,axisPosition, barLength, barHeight))
                using (MemoryStream ms = new MemoryStream())
                {
                    bm.Save(ms, ImageFormat.Png);
                    string encPng = Convert.ToBase64String(ms.ToArray());
                    // The PNG is inlined as a data URL, so no second request is needed; the page
                    // grows by the base64 size.
                    style["background-image"] = "url(data:image/png;base64," + encPng + @")";
                }
            }
            else
            {
                // Without data URL support the bar is drawn by a separate page; colours pass as
                // OLE integers, and Empty border stays in the query.
                style["background-image"] = @"url('Databar.aspx?c=" + ColorTranslator.ToOle(clrFill) + @"&w=" + barLength + @"&h=" + barHeight + @"&ap=" + axisPosition + @"&ac=" + ColorTranslator.ToOle(bar.AxisColor.Color.ToNetColor()) + @"&bc=" + ColorTranslator.ToOle(clrBorder) + @"')";
            }
            style["background-repeat"] = "no-repeat";
            style["background-position"] = offset;
        }

    }
}
