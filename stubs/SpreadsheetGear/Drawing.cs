// Stands in for SpreadsheetGear.Drawing.Image and SpreadsheetGear.Drawing.Printing.WorkbookPrintDocument: a plain
// renderer that draws a range's cell text (or a blank shape box) with System.Drawing.
using System.Drawing;
using System.Drawing.Printing;
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear.Drawing
{
    public class Image
    {
        private readonly IRange _range;
        private readonly IShape _shape;

        public Image(IRange range) { _range = range; }

        public Image(IShape shape) { _shape = shape; }

        public Brush BackgroundBrush { get; set; } = Brushes.White;

        /// <summary>Size in pixels (points at 96 dpi) of the range or shape.</summary>
        public Size GetSize()
        {
            if (_shape != null)
                return new Size(System.Math.Max(1, (int)(_shape.Width * 4 / 3)), System.Math.Max(1, (int)(_shape.Height * 4 / 3)));
            return new Size(System.Math.Max(1, (int)(_range.Width * 4 / 3)), System.Math.Max(1, (int)(_range.Height * 4 / 3)));
        }

        public Bitmap GetBitmap()
        {
            var size = GetSize();
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new System.Drawing.Font(FontFamily.GenericSansSerif, 8f))
            {
                g.FillRectangle(BackgroundBrush, 0, 0, size.Width, size.Height);
                if (_range != null)
                {
                    float y = 0;
                    for (int r = 0; r < _range.RowCount; r++)
                    {
                        float x = 0;
                        for (int c = 0; c < _range.ColumnCount; c++)
                        {
                            var cell = _range[r, c];
                            g.DrawString(cell.Text, font, Brushes.Black, x, y);
                            x += (float)cell.Width * 4 / 3;
                        }
                        y += (float)_range[r, 0].Height * 4 / 3;
                    }
                }
            }
            return bitmap;
        }

        /// <summary>Pictures are not kept by this engine, so there is no picture to give back.</summary>
        public static System.Drawing.Image GetImage(IPictureFormat pictureFormat) => null;
    }
}

namespace SpreadsheetGear.Drawing.Printing
{
    /// <summary>Prints a worksheet's used range as text through System.Drawing.Printing.</summary>
    public class WorkbookPrintDocument : PrintDocument
    {
        private readonly ISheet _sheet;

        public WorkbookPrintDocument(ISheet sheet, SpreadsheetGear.Printing.PrintWhat printWhat) { _sheet = sheet; }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            if (_sheet is IWorksheet ws)
                using (var bitmap = new Image(ws.UsedRange).GetBitmap())
                    e.Graphics.DrawImage(bitmap, e.MarginBounds.Location);
        }
    }
}

namespace SpreadsheetGear.Printing
{
    public enum PrintWhat { Sheet }
}
