using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using DimensionSlicer = TalmeVio.Model.DimensionSlicer;
using Borders = TalmeVio.Model.Borders;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// A server control that serialises the Cell Format information for a given web book to the HTML header, using CSS classes.
    /// </summary>
    public class CssSerialiser : System.Web.UI.Control
    {
        /// <summary>
        /// The default minimum font size used for treeview slicers
        /// </summary>
        private const int TreeviewFontMinSize = 10;

        /// <summary>
        /// This is a dictionary which stores the cell formats, key = style name, value = style text.
        /// </summary>
        private readonly Dictionary<string, string> m_CssDeclarations;

        /// <summary>
        /// This is the padding to apply to all cells.
        /// </summary>
        private readonly Padding m_CssCellPadding;

        /// <summary>
        /// The workbook 
        /// </summary>
        protected WebBook m_Book;

        /// <summary>
        /// Constructor for CssSerialiser class.
        /// </summary>
        /// <param name="book">The workbook to create the cells for.</param>
        /// <param name="CssCellPadding">The padding to apply to the cells.</param>
        public CssSerialiser(WebBook book, Padding CssCellPadding)
        {
            m_Book = book;
            m_CssDeclarations = new Dictionary<string, string>();
            m_CssCellPadding = CssCellPadding;
            RenderSupressed = false;
        }

        /// <summary>
        /// Whether to render the CSS styles
        /// </summary>
        public bool RenderSupressed { get; set; }

        /// <summary>
        /// The base url to use for an absolute link
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Serialises the cell formats to stylesheet and inline CSS styles.
        /// </summary>
        /// <param name="writer">The writer to use for serialisation.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            if (RenderSupressed)
                return;

            // A null or empty BaseUrl falls back to "..", so the links resolve relative to the
            // page's parent folder.
            string baseUrl = string.IsNullOrEmpty(BaseUrl) ? ".." : BaseUrl;
            if (m_Book.IsInMemoryReport)
            {
                // FirstOrDefault yields null when the support files lack workbook.css, which
                // triggers the exception below unless embedded styles force the name.
                string cssFilename = m_Book.SupportFiles.Keys.FirstOrDefault(k => k == "workbook.css");
                if (m_Book.UseEmbeddedStyles)
                    cssFilename = "workbook.css";

                // Reached only for in-memory reports without embedded styles and without a
                // workbook.css support file; the page is not rendered half-styled.
                if (cssFilename == null)
                    throw new Exception("Could not find support file workbook.css.");

                writer.WriteLine(@"<link rel=""stylesheet"" type=""text/css"" href=""" + baseUrl + @"/WebForm/SupportFile.aspx?guid=" + m_Book.Guid.ToString() + "&file=" + cssFilename + @""" />");
            }
            else if (!string.IsNullOrEmpty(m_Book.CssFilePath))
            {
                //Append a date string on the end of style sheet. This prevents browsers from caching them, meaning that the most
                //recent version of the style sheet will be pulled from the server whenever the page load.
                string cssFile = m_Book.CssFilePath + @"?date=" + m_Book.PublicationInfo.DatePublished.Ticks.ToString();
                //2.9.2 (build 44067): Use lower case Uri.EscapeUriString methods because they do
                // not escape the full URI; they leave well-formed characters and sub-delimiters untouched.
                cssFile = Uri.EscapeUriString(cssFile);

                // EscapeUriString changes space to %20
                // but we also need '+' to be encoded.
                cssFile = cssFile.Replace("+", "%2b");

                // The cache-busting date, escaped as above, is appended after the repository path,
                // so the link changes each time the book is republished.
                writer.WriteLine(@"<link rel=""stylesheet"" type=""text/css"" href=""" + baseUrl + @"/Repository/" + cssFile + @""" />");
            }

            // Register formats for the slicers
            RegisterSlicerCss();

            // inline workbook CSS styles are more important that stylesheet-defined styles
            if (m_CssDeclarations.Count > 0)
            {
                // The style block is written after the stylesheet link so that these inline rules
                // win over equal selectors in the stylesheet.
                writer.WriteLine(@"<style>");

                // Values come out in dictionary order; rules here do not depend on one another
                // except by selector specificity.
                foreach (string value in m_CssDeclarations.Values)
                    writer.WriteLine(value);

                writer.WriteLine(@"</style>");
            }
        }

        /// <summary>
        /// Called on every Render; Dictionary.Add in the helpers throws on a repeated key, so this
        /// must run at most once per control instance.
        /// </summary>
        private void RegisterSlicerCss()
        {
            // Look up all slicers and create CSS
            IEnumerable<DimensionSlicer> allDimensionSlicers =
                ((Workbook) m_Book).DimensionSlicers.Select(wbslicer=>wbslicer.Slicer)
                .Union(m_Book.WebSheets.SelectMany(sheet => sheet.AllDimensionSlicers, (sheet, slicer) => slicer));
            
            // Union removes duplicates by equality, so a slicer listed both on the workbook and on
            // a sheet gets one size rule rather than a duplicate-key exception.
            if (allDimensionSlicers.Any())
            {
                // Add in the dimension slice formatting too, so sliced dims match the formatting of the CS formats
                AddSlicerFormatStyles();

                // For buttons we provide a specific element size
                foreach (DimensionSlicer buttonSlicer in allDimensionSlicers.Where(slicer => slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Buttons))
                {
                    // One rule per button slicer, keyed by its selector, which holds the slicer's
                    // guid; two slicers sharing a guid would make Add throw.
                    AddButtonSlicerSize(buttonSlicer);
                }
            }
        }

        private void AddButtonSlicerSize(DimensionSlicer buttonSlicer)
        {
            Size buttonSize = DimensionSlicerSerialiser.GetButtonSize(m_Book, buttonSlicer);
            string slicerCssSelector = "div[guid='" + buttonSlicer.Guid.ToString() + "'].dimslice>ul.buttons>li.button";
            m_CssDeclarations.Add(slicerCssSelector, slicerCssSelector + "{" + "width:" + buttonSize.Width.ToString() + "px;" + "height:" + buttonSize.Height.ToString() + "px;}");
        }

        /// <summary>
        /// Writes one block of rules for every highlight format and stores it under a single key,
        /// so all slicer highlight CSS appears together.
        /// </summary>
        private void AddSlicerFormatStyles()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            StringWriter sw = new StringWriter(sb);

            bool haveDefaultSlicerFormat = false;
            foreach (DimensionSlicerHighlight dimslicefmt in m_Book.GridFormats.DimensionSlicerHighlights)
            {
                // A highlight with no slicer name is the default: its selectors become
                // div[name=''] and it applies to unnamed slicers.
                haveDefaultSlicerFormat |= string.IsNullOrEmpty(dimslicefmt.SlicerName);
                WriteSlicerFormat(sw, dimslicefmt);
            }
            // Without a default highlight, a fallback of black Tahoma 8 on white is written so
            // unnamed slicers are still styled.
            if(!haveDefaultSlicerFormat)
            {
                CellFormat cf = new CellFormat();
                cf.ForeColor = Color.Black;
                cf.BackColor = Color.White;
                cf.FontFamily = "Tahoma";
                cf.FontSize= 8;
                // The same CellFormat instance is passed for every role, so item, button, hover,
                // selected and background all look alike.
                DimensionSlicerHighlight defDimslicefmt = new DimensionSlicerHighlight(null,cf,cf,cf,cf,cf, cf,false);
                WriteSlicerFormat(sw, defDimslicefmt);
            }
            
            m_CssDeclarations.Add("SlicerFormatStyles", sb.ToString());
        }

        /// <summary>
        /// Writes the CSS for one highlight format across every slicer kind, each rule scoped by
        /// the slicer name in a div[name='...'] selector.
        /// </summary>
        private void WriteSlicerFormat(StringWriter sw, DimensionSlicerHighlight dimslicefmt)
        {
            View.CssWriter cssw = new TalmeVio.View.CssWriter();

            // Select items use a single cell - even buttons mimic this by using the combo box
            CellFormat itemFormat = ConvertToSlicerCellFormat(dimslicefmt.ItemFormat, false);
            // Button formats keep their top border; the item format gets no border (see
            // ConvertToSlicerCellFormat).
            CellFormat buttonFormat = ConvertToSlicerCellFormat(dimslicefmt.ButtonFormat, true);
            CellFormat buttonSelectedFormat = ConvertToSlicerCellFormat(dimslicefmt.ButtonSelectedFormat, true);
            CellFormat buttonHoverFormat = ConvertToSlicerCellFormat(dimslicefmt.ButtonHoverFormat, true);
            CellFormat buttonBackgroundFormat = ConvertToSlicerCellFormat(dimslicefmt.ButtonBackgroundFormat, true);

            if(itemFormat.BackColor == Color.Empty)
            {
                // The item format needs a background
                // Treeview displays using empty background unless has filter icon (in which case it uses white!)
                itemFormat.BackColor = Color.White;
            }

            // The slider only takes the item back colour and leaves the foreground colour empty, so its text
            // is not forced to black
            CellFormat sliderFormat = new CellFormat() { BackColor = itemFormat.BackColor };

            // Select and Treeview items use a single cell with a class.
            // Slider and Dropdown and MultiTree have no expansion class names and are controlled with the slicer.Name
            string TreeviewItemSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslicetree>div.treeitem";
            string TreeviewSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslicetree>ul.treeview";
            // Two selectors joined by a comma, covering both the native select and the xl3-select
            // replacement.
            string DropdownSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice>select,div[name='" + dimslicefmt.SlicerName + "'].dimslice>div.xl3-select";

            string MemberTextBoxSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice>div.memseltxt";

            string ButtonCntSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice>ul.buttons";
            string ButtonItemSelector = ButtonCntSelector + ">li.button";

            string SliderSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice.dimsliceslider";
            string SliderLabelSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice>.dimsliceslider-ctrls>.sliderlabel";

            // Covers both the multiselect button and the checkbox items of its menu, which carries
            // the same name attribute.
            string MultiSelectSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslice>button.ui-multiselect" + ",div[name='" + dimslicefmt.SlicerName + "'].ui-multiselect-menu>ul.ui-multiselect-checkboxes>li";

            string DatepickerSelector = "div[name='" + dimslicefmt.SlicerName + "'].dimslicedate>input.xl3-datetextbox";

            cssw.WriteCss(itemFormat, sw, TreeviewItemSelector);
            cssw.WriteCss(GetTreeviewFormat(itemFormat), sw, TreeviewSelector);
            cssw.WriteCss(itemFormat, sw, DropdownSelector);
            cssw.WriteCss(itemFormat, sw, MemberTextBoxSelector);
            cssw.WriteCss(sliderFormat, sw, SliderSelector);
            cssw.WriteCss(itemFormat, sw, SliderLabelSelector);
            cssw.WriteCss(itemFormat, sw, MultiSelectSelector);
            cssw.WriteCss(itemFormat, sw, DatepickerSelector);
            cssw.WriteCss(buttonBackgroundFormat, sw, ButtonCntSelector);
            cssw.WriteCss(buttonFormat, sw, ButtonItemSelector);
            // Written after the plain button rule so that the selected rule, with its extra class,
            // applies on top of it.
            cssw.WriteCss(buttonSelectedFormat, sw, ButtonItemSelector + ".dimsliceselected");

            // Mobile devices get no hover rule, since their buttons show state through the
            // selected and disabled classes only.
            if (!Browser.IsMobileDevice(Context.Request.Browser))
            {
                // Buttons for mobile rendering use the dimsliceselected and dimslicedisabled classes (see DimensionSlicerSerialiser)
                string ButtonHoverSelector = ButtonItemSelector + ":hover";
                // The :not() exclusion is added for all browsers except IE before 9, which gets
                // the plain :hover selector.
                if (!Browser.IsIE(Context.Request.Browser) || Browser.IsIE9OrAbove(Context.Request.Browser))
                {
                    // IE before 9 adds both IE's active selection state and our own disabled button css class
                    ButtonHoverSelector = ButtonHoverSelector + ":not(.buttondisabled)";
                }
                cssw.WriteCss(buttonHoverFormat, sw, ButtonHoverSelector);
            }
        }

        /// <summary>
        /// Returns the given format unless a mobile device shows a font below 10pt; a clone is then
        /// raised to 10pt so the shared item format stays unchanged for other selectors.
        /// </summary>
        private CellFormat GetTreeviewFormat(CellFormat fmt)
        {
            if (Browser.IsMobileDevice(Context.Request.Browser))
            {
                // If on small screen, clamp the min font size for treeview to be as large as the buttons (10pt) when TREEVIEW is selected
                if (fmt.FontSize < TreeviewFontMinSize)
                {
                    CellFormat clonedFormat = fmt.Clone();
                    clonedFormat.FontSize = TreeviewFontMinSize;
                    return clonedFormat;
                }
            }

            return fmt;
        }

        /// <summary>
        /// Convert the button cell format to a slicer-friendly format
        /// </summary>
        /// <param name="buttonFormat">The button cell format to convert</param>
        /// <param name="copyTopBorder">if true copy the border line from buttoncellformat (needed to highlight treeview slicing)</param>
        /// <returns>A new cell format w/ some values copied from buttonFormat</returns>
        public static CellFormat ConvertToSlicerCellFormat(CellFormat buttonFormat, bool copyTopBorder)
        {
            // Only the font, colours and one border set are copied; alignment, padding and other
            // cell settings are left at their defaults.
            CellFormat cssCellFormat = new CellFormat();
            // Border to a minimum so it sits inside and is not overspilled by the slicer cell
            cssCellFormat.FontFamily = buttonFormat.FontFamily;
            cssCellFormat.FontSize = buttonFormat.FontSize;
            cssCellFormat.Bold = buttonFormat.Bold;
            cssCellFormat.Italic = buttonFormat.Italic;
            cssCellFormat.Underline = buttonFormat.Underline;
            cssCellFormat.ForeColor = buttonFormat.ForeColor;
            cssCellFormat.BackColor = buttonFormat.BackColor;

            if (copyTopBorder)
            {
                // The top border's colour, style and weight are applied to every side of the
                // result.
                var topBorder = buttonFormat.Borders[Borders.BorderPositions.Top];
                cssCellFormat.Borders.Color = topBorder.Color;
                cssCellFormat.Borders.Style = topBorder.Style;
                cssCellFormat.Borders.Weight = topBorder.Weight;
            }
            else
            {
                cssCellFormat.Borders.Style = Borders.BorderStyles.None;
            }

            return cssCellFormat;
        }
    }
}
