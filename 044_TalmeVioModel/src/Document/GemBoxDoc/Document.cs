using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Document.GemBoxDoc
{
  /// <summary>
  /// Wraps a whole word-processing document. Blocks span every section in order.
  /// </summary>
  public class Document : TalmeVio.Model.Document.Document
  {
    GemBox.Document.DocumentModel _doc;

    public Document(GemBox.Document.DocumentModel doc)
    {
      _doc = doc;
    }

    public override IEnumerable<TalmeVio.Model.Document.Block> Blocks
    {
      get
      {
        foreach (var section in _doc.Sections)
        {
          foreach (var b in section.Blocks)
            yield return new Block(b);
        }
      }
    }

    /// <summary>
    /// New paragraphs go into the last section. A document with no sections gets a new section
    /// first.
    /// </summary>
    public override TalmeVio.Model.Document.Block AddBlock()
    {
      var section = _doc.Sections.LastOrDefault();
      if (section == null)
      {
        section = new GemBox.Document.Section(_doc);
        _doc.Sections.Add(section);
      }
      var block = new GemBox.Document.Paragraph(_doc);
      section.Blocks.Add(block);
      return new Block(block);
    }

    /// <summary>
    /// Clears every section, so no earlier blocks stay when CopyTo replaces
    /// content.
    /// </summary>
    public override void ClearBlocks()
    {
      foreach (var section in _doc.Sections)
        if (section.Blocks.Count > 0)
          section.Blocks.Clear();
    }

    /// <summary>
    /// Alpha is dropped both ways. Reading always gives an opaque colour.
    /// </summary>
    internal static System.Drawing.Color GetColor(GemBox.Document.Color fontColor)
    {
      return System.Drawing.Color.FromArgb(fontColor.R, fontColor.G, fontColor.B);
    }

    internal static GemBox.Document.Color GetColor(System.Drawing.Color fontColor)
    {
      return new GemBox.Document.Color(fontColor.R, fontColor.G, fontColor.B);
    }
  }
}
