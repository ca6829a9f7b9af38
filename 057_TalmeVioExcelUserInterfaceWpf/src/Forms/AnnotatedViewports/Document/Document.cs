/*
 * Wraps a WPF FlowDocument as the model's Document. Blocks yields a new Block wrapper for each
 * top-level block every time it is enumerated. AddBlock appends an empty Paragraph and returns its
 * wrapper, and ClearBlocks empties the document. The two GetColor helpers convert colours between
 * System.Drawing and WPF for Run.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports.Document
{
    public class Document : TalmeVio.Model.Document.Document
    {
        private System.Windows.Documents.FlowDocument _doc;

        public Document(System.Windows.Documents.FlowDocument doc)
        {
            _doc = doc;
        }


        public override IEnumerable<TalmeVio.Model.Document.Block> Blocks
        {
            get
            {
                foreach (var b in _doc.Blocks)
                {
                    yield return new Block(b);
                }
            }
        }

        public override TalmeVio.Model.Document.Block AddBlock()
        {
            // A Paragraph is always created, so the returned Block supports runs, alignment and
            // margin.
            var par = new System.Windows.Documents.Paragraph();
            _doc.Blocks.Add(par);
            return new Block(par);
        }

        public override void ClearBlocks()
        {
            _doc.Blocks.Clear();
        }

        internal static System.Drawing.Color GetColor(System.Windows.Media.Color color)
        {
            // Every channel, alpha included, is copied one to one. ARGB (128, 255, 0, 0) comes out
            // as (128, 255, 0, 0) in either direction.
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        internal static System.Windows.Media.Color GetColor(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
