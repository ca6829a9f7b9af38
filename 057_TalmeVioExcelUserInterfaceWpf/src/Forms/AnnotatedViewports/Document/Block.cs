using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports.Document
{
    /// <summary>
    /// Wraps a WPF block. Only a Paragraph exposes runs, alignment and margin; any other block type
    /// reads as empty or default and ignores writes.
    /// </summary>
    public class Block : TalmeVio.Model.Document.Block
    {
        private System.Windows.Documents.Block _block;

        public Block(System.Windows.Documents.Block block)
        {
            _block = block;
        }

        /// <summary>
        /// Lazy: each enumeration builds new wrappers. Inlines that are not plain runs, such as
        /// spans or line breaks, are skipped.
        /// </summary>
        public override IEnumerable<TalmeVio.Model.Document.Run> Runs
        {
            get
            {
                var par = _block as System.Windows.Documents.Paragraph;
                if (par != null)
                {
                    foreach (var r in par.Inlines.OfType<System.Windows.Documents.Run>())
                    {
                        yield return new Run(r);
                    }
                }
            }
        }

        public override HorizontalAlignmentEnum HorizontalAlignment
        {
            get
            {
                var par = _block as System.Windows.Documents.Paragraph;
                if (par != null)
                {
                    switch (par.TextAlignment)
                    {
                        case System.Windows.TextAlignment.Center:
                            return HorizontalAlignmentEnum.Center;

                        case System.Windows.TextAlignment.Left:
                            return HorizontalAlignmentEnum.Left;

                        case System.Windows.TextAlignment.Justify:
                            return HorizontalAlignmentEnum.Justified;

                        case System.Windows.TextAlignment.Right:
                            return HorizontalAlignmentEnum.Right;
                    }
                }
                // Also returned for Start and End, as well as for blocks that are not paragraphs.
                return HorizontalAlignmentEnum.Left;
            }
            set
            {
                var par = _block as System.Windows.Documents.Paragraph;
                switch (value)
                {
                    case HorizontalAlignmentEnum.Center:
                        if (par != null)
                        {
                            par.TextAlignment = System.Windows.TextAlignment.Center;
                        }
                        break;

                    case HorizontalAlignmentEnum.Justified:
                        if (par != null)
                        {
                            par.TextAlignment = System.Windows.TextAlignment.Justify;
                        }
                        break;

                    case HorizontalAlignmentEnum.Left:
                        if (par != null)
                        {
                            par.TextAlignment = System.Windows.TextAlignment.Left;
                        }
                        break;

                    case HorizontalAlignmentEnum.Right:
                        if (par != null)
                        {
                            par.TextAlignment = System.Windows.TextAlignment.Right;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null when the block is not a paragraph, so callers must check for it.
        /// </summary>
        public override TalmeVio.Model.Document.Run AddRun()
        {
            var par = _block as System.Windows.Documents.Paragraph;
            if (par != null)
            {
                var wRun = new System.Windows.Documents.Run();
                par.Inlines.Add(wRun);
                return new Run(wRun);
            }
            return null;
        }

        /// <summary>
        /// The getter returns indent plus the left margin, but the setter writes only the indent.
        /// With margin 10, setting 20 then reads back 30.
        /// </summary>
        public override double LeftMargin
        { 
            get
            {
                var par = _block as System.Windows.Documents.Paragraph;
                if (par != null)
                {
                    return par.TextIndent + par.Margin.Left;
                }
                return 0;
            }
            set
            {
                var par = _block as System.Windows.Documents.Paragraph;
                if (par != null)
                {
                    par.TextIndent = value;
                }
            }
        }
    }
}
