/*
 * Renders one spreadsheet picture as an absolutely positioned HTML image: it chooses the image
 * source, wraps the image for links or a disabled state, and corrects the box for rotation. Render
 * either builds an inline base64 PNG from the matching worksheet shape or builds a URL with
 * GetImageUrl, and records that source in the shared view state's Images list. The inline path
 * runs GetEmbeddedImage, then GetImageFromSSG, then ConvertEMFToBmp, and falls back to GemBox when
 * rasterising fails. Links either wrap the image in a hyperlink or, through the workbook's picture
 * link, tag it with attributes for client-side actions. The base class supplies the position
 * styles, trimmed here for auto-sized pictures, and writes the controls added to Controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using System.Web.UI;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Model;
using SpreadsheetGear.Shapes;
using SpreadsheetGear;
using GemBox.Spreadsheet;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{

    /// <summary>
    /// Serialises a single WebImage; FloatingObject hands it to the base class so position and size
    /// come from the picture's own placement.
    /// </summary>
    public class ImageSerialiser : FloatingObjectSerialiser
    {
        /// <summary>
        /// Picture model; its Name is matched against worksheet shapes, GemBox shapes and picture
        /// links, so all three must use the same name.
        /// </summary>
        private readonly WebImage m_Img;
        /// <summary>
        /// Written as the "II" attribute on clickable images so client code can tell which picture
        /// was clicked.
        /// </summary>
        private readonly int m_ImageIndex;

        private bool m_WriteInteractiveElements;
        public bool WriteInteractiveElements
        {
            get { return m_WriteInteractiveElements; }
            set { m_WriteInteractiveElements = value; }
        }

        /// <summary>
        /// Shared view state; every Render appends exactly one entry to its Images list, even an
        /// empty string when no shape matched.
        /// </summary>
        private SpreadsheetViewState m_ssvState;
        /// <summary>
        /// Supplies the SpreadsheetGear worksheet searched for the shape and whose zoom is briefly
        /// changed; its Name also selects the GemBox worksheet.
        /// </summary>
        private readonly WebSheet _sheet;

        public ImageSerialiser(WebBook Book, int Zoom, WebImage Img, int ImageIndex, SpreadsheetViewState ssvState, WebSheet sheet)
            : base(Book, Zoom)
        {
            m_Img = Img;
            m_ImageIndex = ImageIndex;
            m_ssvState = ssvState;
            _sheet = sheet;
        }

        protected override IFloatingWebObject FloatingObject
        {
            get { return m_Img; }
        }
        /// <summary>
        /// Prefix for non-embedded image URLs; when null or empty, GetImageUrl falls back to "..".
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Builds the control tree img → optional white Panel → optional HyperLink, then puts
        /// position and rotation styles on the outermost control before the base class writes it.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            Image img = new Image();
            img.EnableViewState = false;
            string imageUrl = "";
            // Only an explicit Allowed permission embeds the picture as a data URI; any other
            // value serves it by URL.
            if (Book.Permissions.IsAllowed[BookPermissions.UseEmbeddedImages]  == PermissionAllowed.Allowed)
            {
              imageUrl = GetEmbeddedImage(img);
            }
            else
            {
                imageUrl =
             GetImageUrl(Book, BaseUrl, m_Img.FileName);
            }

            m_ssvState.Images.Add(imageUrl);
            img.ImageUrl = imageUrl;

            // Alternative text becomes both alt and title unless it ends in .png, .gif or .jpeg
            // (case-insensitive), so a text such as "logo.PNG" is dropped.
            if (!string.IsNullOrEmpty(m_Img.AlternativeText) && !m_Img.AlternativeText.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase) &&
                !m_Img.AlternativeText.EndsWith(".gif", StringComparison.InvariantCultureIgnoreCase) &&
                !m_Img.AlternativeText.EndsWith(".jpeg", StringComparison.InvariantCultureIgnoreCase))
            {
                img.AlternateText = img.Attributes["title"] = m_Img.AlternativeText;
            }



            bool grayscale = false;
            string navigateUrl = null;
            PictureLink pictureLink = null;
            // A direct internet link address takes priority; the workbook's picture link is looked
            // up only when there is none.
            if (!string.IsNullOrEmpty(m_Img.LinkAddress)
                &&
                m_Img.LinkAddress.IsInternetAddress()
                )
            {
                navigateUrl = m_Img.LinkAddress;
                if (!string.IsNullOrEmpty(m_Img.LinkRange)) //When we have just the worksheet ref it means a link to this cell (yes, Excel is weird like that)
                {
                    // The link range is appended after a '#' so the target opens at that range.
                    navigateUrl = navigateUrl + "#" + m_Img.LinkRange;
                }
            }
            else
            {
                // Looks up the picture link by picture name; Book must be a Workbook for this cast
                // to yield a usable object.
                pictureLink = (Book as Workbook).FindPictureLink(m_Img.Name);

                if (pictureLink != null)
                {
                    if (pictureLink.Enabled)
                    {
                        img.Style["cursor"] = "pointer";
                        // Enabled picture links make the image clickable and tag it with its index
                        // for client handling.
                        img.Attributes["II"] = m_ImageIndex.ToString();

                        if (pictureLink.Tooltip != null) img.ToolTip = pictureLink.Tooltip.Value;

                        if (pictureLink.LinkType == PictureLinkType.ExecuteMacro)
                        {
                            // Macro links are marked with submitchanges="1".
                            img.Attributes["submitchanges"] = "1";
                        }
                        string linkString = null;

                        // An explicit LinkToUrl wins; otherwise, with UseLinkToValue, the first
                        // cell of LinkTo supplies the text, and a null range or value leaves
                        // linkString null.
                        if (!StringExtensions.IsNullOrEmpty(pictureLink.LinkToUrl))
                        {
                            linkString = pictureLink.LinkToUrl;
                        }
                        else if (pictureLink.UseLinkToValue)
                        {
                            linkString = pictureLink.LinkTo?.ValueFromFirstCell?.ToString();
                        }

                        if (!linkString.IsNullOrEmpty())
                        {
                            // Internet addresses become a hyperlink; a "XL3Toolbar:" prefix is
                            // stripped and the rest uppercased into "LB", e.g. "XL3Toolbar:print"
                            // gives LB="PRINT"; anything else adds nothing.
                            if (linkString.IsInternetAddress())
                            {
                                navigateUrl = linkString;
                            }
                            else if (linkString.StartsWith("XL3Toolbar:", StringComparison.InvariantCultureIgnoreCase))
                            {
                                img.Attributes["LB"] = linkString.Substring("XL3Toolbar:".Length).ToUpperInvariant();
                            }
                        }
                    }
                    else
                    {
                        // A disabled picture link gets greyed, faded classes and no click
                        // attributes; the flag makes the image sit inside a panel below.
                        img.CssClass += " grayscale disabledopacity";
                        grayscale = true;
                    }
                }
                else
                {
                    // Without a picture link, a LinkRange alone still makes the image clickable
                    // with its index.
                    if (!string.IsNullOrEmpty(m_Img.LinkRange)) //Don't bother to cross-link from a cell if we already have done from a picture
                    {
                        img.Style["cursor"] = "pointer";
                        img.Attributes["II"] = m_ImageIndex.ToString();
                    }
                }

            }


            // ctrl always ends up as the outermost wrapper, so the position and size styles below
            // land on what the page positions.
            WebControl ctrl = img;
            if (grayscale) //cannot apply grayscale style to <img>?
            {
                Panel pnl = new Panel();
                pnl.EnableViewState = false;
                pnl.Style["background-color"] = "white"; //otherwise transparent background turns dark outline into edge-detection, which doesn't look good.
                pnl.Controls.Add(ctrl);
                ctrl = pnl;
            }
            if (!navigateUrl.IsNullOrEmpty())
            {
                HyperLink lk = new HyperLink();
                lk.EnableViewState = false;
                lk.NavigateUrl = navigateUrl;
                lk.Controls.Add(ctrl);
                ctrl = lk;
            }
            // AddPositionAttributes fills in top, left, width and height in "Npx" form, which the
            // rotation step parses.
            ctrl.Style[HtmlTextWriterStyle.Position] = "absolute";
            AddPositionAttributes(ctrl);

            //Rotate
            if ((m_Img.Rotation == 90 || m_Img.Rotation == 270) && !m_Img.AutoSize)
            {
                String currentWidth = ctrl.Style[HtmlTextWriterStyle.Width];
                ctrl.Style[HtmlTextWriterStyle.Width] = ctrl.Style[HtmlTextWriterStyle.Height];
                ctrl.Style[HtmlTextWriterStyle.Height] = currentWidth;
                int rotatedWidth = int.Parse(ctrl.Style[HtmlTextWriterStyle.Width].Replace("px", ""));
                int rotatedHeight = int.Parse(ctrl.Style[HtmlTextWriterStyle.Height].Replace("px", ""));
                int currentTop = int.Parse(ctrl.Style[HtmlTextWriterStyle.Top].Replace("px", ""));
                int currentLeft = int.Parse(ctrl.Style[HtmlTextWriterStyle.Left].Replace("px", ""));
                int newTop = currentTop + rotatedWidth / 2 - rotatedHeight / 2;
                int newLeft = currentLeft + rotatedHeight / 2 - rotatedWidth / 2;
                ctrl.Style[HtmlTextWriterStyle.Top] = newTop + "px";
                ctrl.Style[HtmlTextWriterStyle.Left] = newLeft + "px";
            }

            // When wrapped, the inner image copies the wrapper's size so it fills it.
            if (ctrl != img)
            {
                img.Style[HtmlTextWriterStyle.Width] = ctrl.Style[HtmlTextWriterStyle.Width];
                img.Style[HtmlTextWriterStyle.Height] = ctrl.Style[HtmlTextWriterStyle.Height];
            }

            // The finished tree goes into Controls before base.Render writes it; the trailing
            // newline separates consecutive pictures in the markup.
            Controls.Add(ctrl);
            base.Render(writer);
            writer.WriteLine();
        }

        /// <summary>
        /// Returns an absolute http(s) file name unchanged; otherwise finds the worksheet shape
        /// whose Name equals the picture name and returns it as a PNG data URI, or "" when no shape
        /// matches. The decoded image is disposed in the finally block after encoding.
        /// </summary>
        private string GetEmbeddedImage(Image dest)
        {
            if(m_Img.FileName.StartsWith("http://",StringComparison.InvariantCultureIgnoreCase) || m_Img.FileName.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                return m_Img.FileName;//this caters for the case where office online editor has added an absolute url to the images. Broken but what can u do
            }
            //output is bmp-ish or gemboxed

            #region new SpreadSheetGear implementation
            System.Collections.IEnumerator enumerator = _sheet.Worksheet.Shapes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                IShape currShap = (IShape)enumerator.Current;
                if (currShap.Name == m_Img.Name)
                {

                    var result = GetImageFromSSG(currShap, out var gemboxed);
                    try
                    {
                        // Background, rotation and cropping apply only to SpreadsheetGear output;
                        // an image rendered by GemBox is encoded as it is.
                        if (!gemboxed)
                        {
                            //pending issue with SSG, if there is only transparent background text box is invisible (see #51830).
                            //kluge to add background color to image container
                            if (currShap.Fill != null && currShap.Fill.Visible && currShap.Fill.Type == (SpreadsheetGear.Shapes.FillType)4 && currShap.Fill.ForeColor.RGBDefined)
                            {
                                // The shape's fill colour becomes the CSS background only when the
                                // fill is visible, has fill type 4 and defines an RGB value.
                                dest.Style["background-color"] =
            System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(currShap.Fill.ForeColor.RGB.ToArgb()));
                            }
                            if (m_Img.Rotation != 0) //no need for translate, it's always id center
                            {
                                dest.Style["transform"] = "rotate(" + m_Img.Rotation + "deg)";
                            }

                            // Crop margins are in points and are scaled by DpiX/72; e.g. at 96
                            // DPI, CropLeft 9 becomes 12 px. A copy is drawn back so the cropped
                            // area is stretched over the full original size.
                            if (m_Img.CropTop != 0 || m_Img.CropBottom != 0 || m_Img.CropLeft != 0 || m_Img.CropRight != 0)
                            {
                                using (var temp = new System.Drawing.Bitmap(result))
                                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
                                {
                                    g.Clear(System.Drawing.Color.Transparent);
                                    float pixelToPointRatio = g.DpiX / 72f;
                                    g.DrawImage(temp, new System.Drawing.RectangleF(0, 0, result.Width, result.Height), new System.Drawing.RectangleF(m_Img.CropLeft * pixelToPointRatio, m_Img.CropTop * pixelToPointRatio, result.Width - m_Img.CropRight * pixelToPointRatio - m_Img.CropLeft * pixelToPointRatio, result.Height - m_Img.CropBottom * pixelToPointRatio - m_Img.CropTop * pixelToPointRatio), System.Drawing.GraphicsUnit.Pixel);
                                }
                            }
                        }

                        // Encodes the result as PNG regardless of its source format.
                        return "data:image/png;base64," + Convert.ToBase64String(result.GetBytes(System.Drawing.Imaging.ImageFormat.Png));
                    }
                    finally
                    {
                        result?.Dispose();
                    }
                }
            }
            #endregion
            return "";
        }
        /// <summary>
        /// Takes the picture straight from the shape. A metafile or missing picture is rasterised
        /// instead, and if that throws, the same-named GemBox shape is rendered. fromGembox is true
        /// only when the GemBox path produced the image.
        /// </summary>
        private System.Drawing.Image GetImageFromSSG(IShape s, out bool fromGembox)
        {
            fromGembox = false;

            System.Drawing.Image result = SpreadsheetGear.Drawing.Image.GetImage(s.PictureFormat);
            if (result is System.Drawing.Imaging.Metafile || result == null)
            { //can't serialise emf to data string, need to convert it to a bmps
                try
                {
                    result?.Dispose();
                    result = ConvertEMFToBmp(s);
                }
                catch
                {
                    ExcelShape shape = Book.GemboxWorkbook.Worksheets[_sheet.Name].Shapes.FirstOrDefault(sh => sh.Metadata.Name == s.Name);
                    if (shape != null)
                    {
                        {
                            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                            {
                                shape.Format().Save(stream, SaveOptions.ImageDefault);
                                // Bytes are copied into a new stream because GDI+ needs the source
                                // stream open for the image's lifetime, and the using block closes
                                // the first one.
                                result = System.Drawing.Image.FromStream(new System.IO.MemoryStream(stream.ToArray()));
                                fromGembox = true;
                            }
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Rasterises the shape at zoom 400 with doubled width and height for a sharper bitmap. The
        /// finally block restores the size and zoom even on failure, so the workbook is left as it
        /// was.
        /// </summary>
        private System.Drawing.Image ConvertEMFToBmp(IShape s)
        {
            int originZoom = _sheet.Worksheet.WindowInfo.Zoom;
            double originW = s.Width;
            double originH = s.Height;
            System.Drawing.Image result;

            try
            {
                _sheet.Worksheet.WindowInfo.Zoom = 400;
                s.Width = s.Width * 2; //2 hack to make sure image is resized to enough high resolution. Actual value is somewhere in between and should also consider zoom.
                s.Height = s.Height * 2;
                SpreadsheetGear.Drawing.Image img = new SpreadsheetGear.Drawing.Image(s);
                img.GetSize();
                result = img.GetBitmap();
            }
            finally
            {
                s.Width = originW;
                s.Height = originH;
                _sheet.Worksheet.WindowInfo.Zoom = originZoom;
            }
            return result;
        }
        /// <summary>
        /// Draws a metafile onto a bitmap ten times the picture size, truncated before scaling;
        /// e.g. 30.7 x 20.2 gives 300 x 200 pixels.
        /// </summary>
        private System.Drawing.Image ConvertEMFToBmp(System.Drawing.Image result)
        {
            System.Drawing.Imaging.Metafile emf = result as System.Drawing.Imaging.Metafile;

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap((int)m_Img.Width * 10, (int)m_Img.Height * 10);
            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bitmap))
            {
                gr.DrawImage(emf, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }

            result = bitmap;
            return result;
        }


        /// <summary>
        /// Tries rules in order: absolute http(s) names are returned as they are, names starting
        /// with "/" go through Path.CombinePath, in-memory reports point at a support file, and
        /// anything else maps to the repository image folder. E.g. an empty BaseUrl with "a.png"
        /// gives "../Repository/__images__/a.png".
        /// </summary>
        public static string GetImageUrl(WebBook Book, string BaseUrl, string imgFileName)
        {
            if (imgFileName.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) ||
                imgFileName.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                return imgFileName;
            }

            if (imgFileName.StartsWith("/"))
            {
                // use the UI server path
                return Path.CombinePath(imgFileName);
            }

            if(Book.IsInMemoryReport) //no Repository directory, images come from Book.SupportFiles
            {
                string guid=null;
                // Keys are compared with ==, an exact ordinal match, so a name that differs only
                // in case is not found.
                foreach (var key in Book.SupportFiles.Keys)
                {
                    if(key == imgFileName)
                    {
                        guid = key;
                        break;
                    }
                }
                if(guid == null)
                {
                    // An in-memory report without a matching support file throws rather than
                    // emitting a broken URL.
                    throw new Exception("Could not find support file " + imgFileName + ".");
                }
                return (string.IsNullOrEmpty(BaseUrl) ? ".." : BaseUrl) + @"/WebForm/SupportFile.aspx?guid=" + Book.Guid + @"&file=" + guid;
            }
            else
            {
                
                return (string.IsNullOrEmpty(BaseUrl) ? ".." : BaseUrl) + @"/Repository/__images__/" + imgFileName;
            }
        }


        /// <summary>
        /// Auto-sized pictures lose their width and height so the browser uses the image's natural
        /// size.
        /// </summary>
        protected override void AddPositionAttributes(AttributeCollection attrs, CssStyleCollection style)
        {
            base.AddPositionAttributes(attrs, style);

            if (m_Img.AutoSize)
            {
                style.Remove("width");
                style.Remove("height");
            }
        }
    }
}
