/*
 * Places a pre-rendered small-multiple chart image into a presentation group shape and lays
 * editable text boxes over it. The boxes cover the overall and per-chart legends, the title, area
 * titles, axis tick labels and data labels. Coordinates arrive in pixels, relative to the picture
 * or to a chart inside it, and are converted to points at 0.75. InsertSMC is the entry point: it
 * grows the group, adds the picture, then opens a Graphics on the same image only to measure text
 * for sizing. AddLabel creates most text boxes, and it and AddSMCTitle write the data-label tag
 * into each box's alternative-text description.
 */
using System;
using GemBox.Presentation;
using System.IO;
using System.Linq;
using System.Drawing;
using TalmeVio.View.Charting.Json.RenderedObjects;
using Color = System.Drawing.Color;

namespace TalmeVio.View
{
    public class SmallMultiplePowerpointRenderer
    {
        /// <summary>
        /// Copied into the alternative-text description of each text box this class adds.
        /// </summary>
        private string DatalabelTag;

        public SmallMultiplePowerpointRenderer(string dataLabelTag)
        {
            DatalabelTag = dataLabelTag;
        }

        /// <summary>
        /// xadjust and yadjust shift the chart within the group. The group is enlarged first so the
        /// picture's right and bottom edges, in points, fit inside it.
        /// </summary>
        public void InsertSMC(GroupShape group, View.Charting.Json.RenderedObjects.SmallMultipleChart objs,
            Image img, Model.SmallMultipleChart smc, double xadjust, double yadjust)
        {
            if (yadjust + smc.Top + smc.Height > group.Layout.Height.To(LengthUnit.Point))
                group.Layout.Height = Length.From(yadjust + smc.Top + smc.Height, LengthUnit.Point);
            if (xadjust + smc.Left + smc.Width > group.Layout.Width.To(LengthUnit.Point))
                group.Layout.Width = Length.From(xadjust + smc.Left + smc.Width, LengthUnit.Point);

            Picture pic;
            using (var ms = new MemoryStream(img.GetBytes(System.Drawing.Imaging.ImageFormat.Png)))
            {
                pic = group.AddPicture(PictureContentType.Png, ms, xadjust + smc.Left, yadjust + smc.Top, smc.Width, smc.Height);
            }

            // 96 pixels per inch against 72 points per inch; a 100 px offset becomes 75 pt.
            var pxToPt = 0.75; // pixel to point conversion

            using (var g = Graphics.FromImage(img))
            {
                // Passing a null chart makes the overall legend's position relative to the picture
                // only; per-chart legends below also add the chart's own offset.
                AddLegend(group, pic, null, pxToPt, objs.legend, g);
                if(objs.title!=null)
                    AddSMCTitle(group, pic, objs.title, pxToPt);
                if (objs.areaTitles != null)
                {
                    foreach (var title in objs.areaTitles)
                    {
                        var tb = AddLabel(group, pic, pxToPt, null, new[] { title.text }, title.left, title.top, title.width,
                            title.height, title.font.fontSize, title.font.fontName, 0, 0, 0, 0,
                            StringToColor(title.font.foreColor), title.font.fontWeight == "bold", Color.Transparent,
                            Color.Transparent, 0, title.font.fontStyle, title.font.textDecoration, "center");

                        // Area titles at -90 degrees become vertical text in a box whose sides are
                        // swapped.
                        if (tb != null && title.orientation == -90d)
                            RotateTextBox(tb);
                    }
                }
                foreach (var chart in objs.charts)
                {
                    foreach (var x in chart.axes)
                    {
                        var width = x.width;
                        var height = x.height;
                        foreach (var axis in x.ticks.labels)
                        {
                            var top = axis.top;
                            var left = axis.left;
                            // The "*" appended while measuring adds one character's width of slack
                            // to the measured size.
                            var size = MeasureText(g, axis.text, x.ticks.font, axis.bold, "*");
                            // top is centre of tick
                            if (x.isHorizontal)
                            {
                                // On a horizontal axis the box is as wide as the text and shifted
                                // left by half that width plus 2; e.g. a 30 px label at tick 100
                                // starts at 83.
                                width = size.Width;
                                left -= (width / 2 + 2);
                            }
                            else
                            {
                                // On a vertical axis the given top is the tick's centre, so the
                                // box moves up by half the text height, then gains 2 px of height
                                // and moves 1 px left.
                                height = size.Height;
                                top -= (height / 2);
                                left--;
                                height += 2;
                            }

                            var textAlignment = x.ticks.horizontalAlignment;
                            // Labels at 90 degrees replace the computed box. Its width becomes
                            // twice the measured text height, its height the full axis height, and
                            // it sits 3 px left of the tick with right alignment.
                            if (x.ticks.orientation == 90f)
                            {
                                textAlignment = "right";
                                width = size.Height*2;
                                height = x.height;
                                left = axis.left - 3;
                                top = axis.top;
                            }

                            var tb = AddLabel(group, pic, pxToPt, chart, new[] { axis.text }, left,
                                top, width, height, x.ticks.font.fontSize, x.ticks.font.fontName, x.ticks.margin, 0, 0, 0, StringToColor(x.ticks.font.foreColor), axis.bold, Color.Transparent,
                                Color.Transparent, 0, x.ticks.font.fontStyle, x.ticks.font.textDecoration, textAlignment);

                            // No box is made when the font size is 0, so there is nothing to
                            // rotate or adjust.
                            if (tb == null)
                                continue;

                            // extra space to allow text to be centered
                            switch (x.ticks.orientation)
                            {
                                case 45f:
                                    // A rotation of 315 turns the box 45 degrees
                                    // counter-clockwise. The box is then raised by a quarter of
                                    // its height and lowered by the tick margin.
                                    tb.Shape.Layout.Rotation = 360d - x.ticks.orientation;
                                    tb.Shape.Layout.Top = (double)tb.Shape.Layout.Top - (double)tb.Shape.Layout.Height / 4 + x.ticks.margin;
                                    tb.Format.InternalMarginLeft = 0;
                                    break;

                                case 90f:
                                    // this orientation of section has the text box smaller than the area to ensure that it is clickable.
                                    tb.Format.TextDirection = TextDirection.RotateAllText270;
                                    tb.Format.VerticalAlignment = VerticalAlignment.Top;
                                    tb.Format.InternalMarginLeft = 0;
                                    tb.Format.InternalMarginTop = x.ticks.margin;
                                    break;
                            }
                        }
                    }

                    var legend = chart.legend;
                    if (legend != null)
                        AddLegend(group, pic, chart, pxToPt, legend, g);


                    // Data labels take the template's Y-axis series label font for every chart and
                    // get a fixed nudge of 2.5 px right and 1 px down. They pass empty style
                    // strings, so they keep the default alignment with no italic or underline.
                    foreach (var dataLabel in chart.dataLabels)
                    {
                        AddLabel(group, pic, pxToPt, chart, dataLabel.lines, dataLabel.left+2.5, dataLabel.top+1, dataLabel.width, dataLabel.height,
                            smc.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.FontSize,
                            smc.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.FontFamily, 
                            dataLabel.padding.left, dataLabel.padding.top, dataLabel.padding.right, dataLabel.padding.bottom, dataLabel.color, dataLabel.bold,
                            dataLabel.backgroundColor, dataLabel.borderColor, dataLabel.borderWidth, "", "", "");
                    }

                    
                }
            }
        }

        /// <summary>
        /// The title box spans the picture's full width from its top-left corner. For each HTML
        /// part, a paragraph is added, then the part is loaded as an HTML document with
        /// GemBox.Document and copied into the box through the Document wrappers.
        /// </summary>
        private void AddSMCTitle(GroupShape group, Picture pic, View.Charting.Json.RenderedObjects.Title title, double pxToPt)
        {
            var label = group.AddTextBox((double)pic.Layout.Left, (double)pic.Layout.Top,
                (double)pic.Layout.Width, title.height * pxToPt);

            var doc = new Model.Document.GemBoxPpt.Document(label);
            foreach (string html in title.htmlParts)
            {
                label.AddParagraph();

                using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)))
                {
                    new Model.Document.GemBoxDoc.Document(GemBox.Document.DocumentModel.Load(ms, GemBox.Document.LoadOptions.HtmlDefault)).CopyTo(doc, true);
                }
            }

            label.Format.VerticalAlignment = VerticalAlignment.Top;
            label.Shape.AlternativeText.Description = DatalabelTag;
        }

        /// <summary>
        /// Swaps width and height so the box's footprint matches text rotated 270 degrees; e.g. a
        /// 100×20 box becomes 20×100.
        /// </summary>
        private static void RotateTextBox(TextBox tb)
        {
            var w = tb.Shape.Layout.Width;
            tb.Shape.Layout.Width = tb.Shape.Layout.Height;
            tb.Shape.Layout.Height = w;
            tb.Format.TextDirection = TextDirection.RotateAllText270;
        }

        /// <summary>
        /// Each entry of legend.items is a group of lines drawn as one text box, positioned by its
        /// first item; empty groups are skipped. The box is as wide as the widest line and as tall
        /// as all lines together, plus 5.
        /// </summary>
        private void AddLegend(GroupShape group, Picture pic, Charting.Json.RenderedObjects.Chart c, double pxToPt,
            Charting.Json.RenderedObjects.Legend legend, Graphics g)
        {
            if (legend == null)
                return;

            foreach (var items in legend.items)
            {
                var item = items.FirstOrDefault();
                if (item == null)
                    continue;

                var x = legend.left + item.left;
                var y = legend.top + item.top-1;
                var textLines = items.Select(t => t.text).ToArray();
                var textSize = new SizeF(0, 0);
                foreach (var line in textLines)
                {
                    var size = MeasureText(g, line, legend.font, false, "");
                    textSize.Width = Math.Max(size.Width, textSize.Width);
                    textSize.Height += size.Height;
                }

                // Right-aligned legends end at the anchor, so x moves left by the text width. y
                // rises by half an average line height; e.g. two lines totalling 28 px move up 7.
                if (legend.horizontalAlignment == "right")
                {
                    x -= textSize.Width;
                    y -= (textSize.Height / (textLines.Length * 2));
                }
                else
                {
                    // Left-aligned legends start 2 px right of the anchor.
                    x += 2;
                }
                AddLabel(group, pic, pxToPt, c, textLines, x, y, textSize.Width, textSize.Height + 5, legend.font.fontSize, legend.font.fontName, 0, 0, 0, 0, StringToColor(legend.font.foreColor),
                    legend.font.fontWeight == "bold", Color.Transparent,
                    Color.Transparent, 0, legend.font.fontStyle, legend.font.textDecoration, legend.horizontalAlignment);
            }
        }

        /// <summary>
        /// Returns a zero size for a non-positive font size, so such fonts never reach the Font
        /// constructor. Bold comes from either the flag or the font's weight, and padding is
        /// appended to the text before measuring.
        /// </summary>
        private SizeF MeasureText(Graphics g, string text, Charting.Json.RenderedObjects.Font font, bool bold, string padding)
        {
            if (font.fontSize <= 0)
                return new SizeF(0, 0);
            var style = System.Drawing.FontStyle.Regular;
            if (bold || font.fontWeight == "bold")
                style = System.Drawing.FontStyle.Bold;
            using (System.Drawing.Font stringFont = new System.Drawing.Font(font.fontName, (float)font.fontSize, style))
            {
                return g.MeasureString(text+padding, stringFont);
            }
        }

        /// <summary>
        /// Empty input gives black. Strings starting with rgb, in any case, must match the
        /// lowercase pattern with exactly ", " between the numbers. Anything else, such as
        /// "RGB(...)", "rgba(...)" or "rgb(1,2,3)", falls back to black, because the unmatched
        /// groups are empty and fail TryParse. All other strings go to ColorTranslator.FromHtml.
        /// </summary>
        private System.Drawing.Color StringToColor(string val)
        {
            if (string.IsNullOrEmpty(val))
                return Color.Black;

            if (val.StartsWith("rgb", StringComparison.InvariantCultureIgnoreCase))
            {
                var regex = new System.Text.RegularExpressions.Regex(@"rgb\((\d{1,3}), (\d{1,3}), (\d{1,3})\)");
                var m = regex.Match(val);
                int r, g, b;
                if (m != null && m.Groups.Count == 4 && int.TryParse(m.Groups[1].Value, out r) && int.TryParse(m.Groups[2].Value, out g) && int.TryParse(m.Groups[3].Value, out b))
                    return Color.FromArgb(r, g, b);
                return Color.Black;
            }
   
            return ColorTranslator.FromHtml(val);
        }

        /// <summary>
        /// When c is given, offsets are added to the chart's position; the sum is scaled to points
        /// and added to the picture's position. E.g. chart left 100 plus left 20 gives the
        /// picture's left plus 90 pt. A font size of 0 returns null, which callers that use the box
        /// check for.
        /// </summary>
        private TextBox AddLabel(GroupShape group, Picture pic, double pxToPt, Charting.Json.RenderedObjects.Chart c, string[] lines,
            double left, double top, double width, double height, double fontSize, string? fontFamily,
            double paddingLeft,
            double paddingTop, double paddingRight, double paddingBottom,
            Color textColour, bool isBold, Color backgroundColor,
            Color borderColor, int borderWidth, string? fontStyle, string? textDecoration, string? textAlignment)

        {
            if (fontSize == 0)
                return null;

            var tb = group.AddTextBox((double)pic.Layout.Left + ((c == null ? 0 : c.left) + left) * pxToPt,
                                        (double)pic.Layout.Top + ((c == null ? 0 : c.top) + top) * pxToPt, width * pxToPt, height * pxToPt, LengthUnit.Point);
            foreach (var line in lines)
            {
                // Empty lines add no paragraph, so blank entries leave no empty line in the box.
                if (string.IsNullOrEmpty(line))
                    continue;

                TextParagraph par = tb.AddParagraph();
                TextRun run = par.AddRun(line);

                run.Format.Size = fontSize;
                run.Format.Font = fontFamily;
                run.Format.Fill.SetSolid(AnnotatedViewSerialiser.GetColor(textColour));
                run.Format.Bold = isBold;
                // Only "right" and "center" change the alignment; any other value keeps the
                // paragraph default.
                switch (textAlignment)
                {
                    case "right":
                        par.Format.Alignment = HorizontalAlignment.Right;
                        break;
                    case "center":
                        par.Format.Alignment = HorizontalAlignment.Center;
                        break;
                }
                if (fontStyle == "italic")
                    run.Format.Italic = true;
                if (textDecoration == "underline")
                    run.Format.UnderlineStyle = UnderlineStyle.Single;
            }
            tb.Shape.AlternativeText.Description = DatalabelTag;
            tb.Format.InternalMarginTop = paddingTop;
            tb.Format.InternalMarginLeft = paddingLeft;
            tb.Format.InternalMarginRight = paddingRight;
            tb.Format.InternalMarginBottom = paddingBottom;
            tb.Shape.Format.Fill.SetSolid(AnnotatedViewSerialiser.GetColor(backgroundColor));
            tb.Shape.Format.Outline.Fill.SetSolid(AnnotatedViewSerialiser.GetColor(borderColor));
            tb.Shape.Format.Outline.Width = borderWidth * pxToPt;
            // Wrapping and autofit are off so the box keeps the size computed above and each line
            // stays on one row; content is centred vertically.
            tb.Format.WrapText = false;
            tb.Format.AutoFit = TextAutoFit.None;
            tb.Format.VerticalAlignment = VerticalAlignment.Middle;
            return tb;
        }
    }
}
