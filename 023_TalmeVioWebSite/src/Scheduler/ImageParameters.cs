/*
 * Describes an image to produce as a sheet, a range and an image format. The factories fill in
 * fixed range names and use png as the default format.
 */
using System;

namespace TalmeVio.Web.Site.Scheduler
{
    public class ImageParameters
    {
        public string Sheet { get; set; }
        public string Range { get; set; }
        public string ImageFormat { get; set; }

        public ImageParameters()
        {
        }
        public ImageParameters(string sheet, string range, string imageFormat)
        {
            Sheet = sheet;
            Range = range;
            ImageFormat = imageFormat;
        }

        public static ImageParameters ForPng(string sheet, string range)
        {
            return new ImageParameters(sheet, range, "png");
        }
        public static ImageParameters ForEmbeddedImage()
        {
            // No sheet is set here; only the fixed range name and the png format are given.
            return new ImageParameters(null, "XL3_EMBEDED_IMAGE_RANGE", "png");
        }

        /// <summary>
        /// The format defaults to png but a caller can pass another, as with ForUsedRange.
        /// </summary>
        public static ImageParameters ForPrintRange(string sheet, string imageFormat = "png")
        {
            return new ImageParameters(sheet, "XL3_PRINT_RANGE", imageFormat);
        }

        public static ImageParameters ForUsedRange(string sheet, string imageFormat = "png")
        {
            return new ImageParameters(sheet, "XL3_USED_RANGE", imageFormat);
        }
    }
}
