/*
 * Adapts a GemBox.Presentation text box to the abstract Document, where each text paragraph is a
 * block. Colours are converted to and from System.Drawing.
 */
using System.Collections.Generic;

namespace TalmeVio.Model.Document.GemBoxPpt
{
  public class Document : TalmeVio.Model.Document.Document
  {
    GemBox.Presentation.TextBox _tb;

    public Document(GemBox.Presentation.TextBox tb)
    {
      _tb = tb;
    }

    public override IEnumerable<TalmeVio.Model.Document.Block> Blocks
    {
      get
      {
        foreach (GemBox.Presentation.TextParagraph tp in _tb.Paragraphs)
          yield return new Block(tp);
      }
    }

    public override TalmeVio.Model.Document.Block AddBlock() => new Block(_tb.AddParagraph());
    public override void ClearBlocks()
    {
      // Clear is only called when there is at least one paragraph.
      if (_tb.Paragraphs.Count > 0)
        _tb.Paragraphs.Clear();
    }

    public static GemBox.Presentation.Color GetColor(System.Drawing.Color color)
    {
      // The fourth argument is (255 - A) / 255, so A = 255 gives 0, A = 0 gives 1 and A = 128
      // gives about 0.498.
      return GemBox.Presentation.Color.FromRgb(color.R, color.G, color.B, (255d - color.A) / 255);
    }

    public static System.Drawing.Color GetColor(GemBox.Presentation.Color color)
    {
      return System.Drawing.Color.FromArgb(color.Argb);
    }
  }
}
