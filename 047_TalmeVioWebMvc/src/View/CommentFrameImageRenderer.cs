/*
 * Renders the comments of a comment frame into a single PNG. The constructor fixes a
 * point-to-pixel factor from the dpi. GetImage fills a white bitmap, optionally draws the title,
 * then stacks each comment downward: avatar, author and time, the formatted body via
 * OutputComment, then the captions of its members. A running y offset, passed by ref to the title
 * drawer and to OutputComment, makes each piece start below the previous one. The border is drawn
 * last and begins below the title.
 */
using GemBox.Document;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Mvc.View
{
    public class CommentFrameImageRenderer
    {
        private float _ptToPx;
        private CommentFrame _frame;
        private bool _forPrint;
        private Workbook _book;
        private int _dpi;
        private DataEngine _de;

        public CommentFrameImageRenderer(DataEngine de, Workbook book, CommentFrame frame, int dpi, bool forPrint)
        {
            _frame = frame;
            // Points are 1/72 inch, so at 96 dpi the factor is 1.333 and a 300 pt wide frame
            // becomes 400 px.
            _ptToPx = dpi / 72f;
            _forPrint = forPrint;
            _book = book;
            _dpi = dpi;
            _de = de;
        }

        public byte[] GetImage(double w, double h)
        {
            // w and h are in points; the cast truncates any fractional pixel.
            using (Bitmap result = new Bitmap((int)(w * _ptToPx), (int)(h * _ptToPx)))
            {
                // Matching the bitmap resolution to the dpi makes the point-sized fonts used below
                // scale with it.
                result.SetResolution(_dpi, _dpi);
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.Clear(System.Drawing.Color.White);

                    int y = 0;
                    if (_frame.ShowTitle)
                    {
                        DimensionSlicerHighlight hl = _book.GridFormats.GetDimensionSlicerHighlight(_frame.Title);
                        DimensionSlicers.ImageRenderer.DrawTitle(_frame.Title, result, g, hl, _ptToPx, ref y, _forPrint? 4:1);
                    }

                    // Remembers where the title ends so the border encloses only the comment area.
                    int border = y;
                    int x = 3 + _frame.BorderWidth;

                    CubeCommentController commentController = new CubeCommentController(_de, _book);
                    Repository.Repository repository = new Repository.Repository(_book, (HttpContext)null);
                    IEnumerable<CubeComment> comments = commentController.GetCommentFrameComments(_frame, out _);

                    // Comments are ordered by creation time, newest first when the
                    // reverse-chronology setting is on.
                    comments = AppSettings.CommentReverseChronology ? comments.OrderByDescending(c => c.Created) : comments.OrderBy(c => c.Created);

                    foreach (CubeComment c in comments)
                    {
                        byte[] userImage = repository.GetUserImage(c.CreatedByID);
                        // An avatar is drawn only when the user has an image and names are shown.
                        if (userImage != null && !_frame.HideUserName)
                        {
                            using (MemoryStream ms = new MemoryStream(userImage))
                            {
                                using (Image img = Image.FromStream(ms))
                                {
                                    double wScale = 48.0 / img.Width;
                                    double hScale = 48.0 / img.Height;
                                    // Fits the avatar into a 48 pt square while keeping its aspect
                                    // ratio: a 96x64 image gives wScale 0.5 and hScale 0.75, so
                                    // scale 0.5 and a 48x32 pt image, then converted to pixels.
                                    double scale = Math.Min(wScale, hScale);
                                    g.DrawImage(img, new RectangleF(x, y, (float)(img.Width * scale) * _ptToPx, (float)(img.Height * scale) * _ptToPx));
                                }
                            }
                        }

                        // With names shown, the text column starts 52 pt right of x (48 pt avatar
                        // plus a gap), even when the user has no image.
                        int xOffset = _frame.HideUserName ? x : x + (int)(52 * _ptToPx);
                        SizeF sz;
                        // Write user and time
                        using (Font boldFont = new Font("Calibri", 14, FontStyle.Bold))
                        {
                            if (!_frame.HideUserName)
                            {
                                g.DrawString(c.CreatedBy, boldFont, Brushes.Black, new PointF(xOffset, y));
                            }
                            // Measured even when the name is hidden, so its height still sets the
                            // header line advance; the trailing spaces give the gap before the
                            // time.
                            sz = g.MeasureString(c.CreatedBy + "   ", boldFont);
                        }

                        if (!_frame.HideTime)
                        {
                            using (Font tinyFont = new Font("Calibri", 10))
                            {
                                // The time sits on the same line as the name, beside it.
                                g.DrawString(CommentSerialiser.GetWhenDescription(c.Created), tinyFont, Brushes.Silver, new PointF(_frame.HideUserName ? x : xOffset + sz.Width, y));
                            }
                        }
                        // Moves below the header line plus 5 px before the body is drawn.
                        y += (int)sz.Height + 5;

                        OutputComment(result, g, xOffset, ref y, c);

                        if (!_frame.HideCommentSlice)
                        {
                            using (Font tinyFont = new Font("Calibri", 9))
                            {
                                string members = c.Members.Select(m => m.Caption).Join(", ");
                                // The captions sit 30 px below the body, and y advances by that
                                // gap plus the caption height.
                                g.DrawString(members, tinyFont, Brushes.Brown, new PointF(xOffset, y + 30));

                                y += (int)g.MeasureString(members, tinyFont).Height + 30;
                            }
                        }
                    }

                    if (_frame.BorderWidth > 0)
                    {
                        using (Pen pen = new Pen(_frame.BorderColor, _frame.BorderWidth * _ptToPx))
                        {
                            // Subtracting the pen width keeps the right and bottom edges inside
                            // the bitmap.
                            g.DrawRectangle(pen, 0, border, result.Width - pen.Width, result.Height - pen.Width - border);
                        }
                    }
                }
                return result.GetBytes(ImageFormat.Png);
            }
        }

        /// <summary>
        /// Rasterises one comment body at the frame dpi, draws it at (x, y) and moves y past it.
        /// Non-blank RTF is loaded directly. Otherwise a single paragraph is built with one run per
        /// format.
        /// </summary>
        private void OutputComment(Bitmap result, Graphics g, int x, ref int y, CubeComment c)
        {
            DocumentModel doc = null;
            if (!string.IsNullOrWhiteSpace(c.Rtf))
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(c.Rtf)))
                {
                    doc = DocumentModel.Load(ms, LoadOptions.RtfDefault);
                }
            }
            else
            {
                doc = new DocumentModel();

                Section section1 = new Section(doc);
                doc.Sections.Add(section1);

                Paragraph para = new Paragraph(doc);
                section1.Blocks.Add(para);

                foreach (CubeCommentFormat format in c.Formats)
                {
                    Run run = new Run(doc);

                    // A format whose range runs past the text still adds a formatted run, but with
                    // no text.
                    if (c.Text.Length >= format.Length + format.Start)
                    {
                        run.Text = c.Text.Substring(format.Start, format.Length);
                    }

                    para.Inlines.Add(run);
                    run.CharacterFormat = format.ToGemBoxCharacterFormat();
                }
            }

            Section section = doc.Sections.FirstOrDefault();

            // The page width in points is the remaining pixel width minus a 5 px right gap,
            // divided by the factor.
            section.PageSetup.PageWidth = (result.Width - x - 5) / _ptToPx;
            section.PageSetup.PageHeight = 48;
            section.PageSetup.PageMargins.Top = 0;
            section.PageSetup.PageMargins.Bottom = 0;
            section.PageSetup.PageMargins.Left = 0;
            section.PageSetup.PageMargins.Right = 0;

            DocumentModelPaginator pages = doc.GetPaginator();
            // The page starts 48 pt tall and grows by 20 pt until the body fits on one page. For a
            // body needing 90 pt, the height goes 48, 68, 88, then 108.
            while (pages.Pages.Count > 1)
            {
                section.PageSetup.PageHeight = section.PageSetup.PageHeight + 20;
                pages = doc.GetPaginator();
            }

            using (MemoryStream commentMem = new MemoryStream())
            {
                GemBox.Document.ImageSaveOptions saveOptions = new ImageSaveOptions();
                saveOptions.DpiX = _dpi;
                saveOptions.DpiY = _dpi;
                // Saves the document as an image at the same dpi as the bitmap, so its pixel size
                // matches the target.
                doc.Save(commentMem, saveOptions);
                commentMem.Position = 0;
                using (Image commentImg = Image.FromStream(commentMem))
                {
                    g.DrawImage(commentImg, new PointF(x, y));
                    // The image height is in pixels, keeping y in the same units as the rest of
                    // the layout.
                    y = y + commentImg.Height;
                }
            }
        }
    }
}
