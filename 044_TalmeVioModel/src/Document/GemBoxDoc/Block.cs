/*
 * Adapts a GemBox.Document block to the abstract Block, supporting only paragraphs. For any other
 * block kind, reads return Left alignment, a 0 margin and no runs, setters do nothing, and AddRun
 * throws.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Model.Document.GemBoxDoc
{
  public class Block : TalmeVio.Model.Document.Block
  {
    GemBox.Document.Block _block;

    public Block(GemBox.Document.Block block)
    {
      _block = block;
    }

    /// <summary>
    /// Only Run inlines are yielded and other inline kinds are skipped. Each enumeration creates
    /// new wrappers around the same GemBox runs.
    /// </summary>
    public override IEnumerable<TalmeVio.Model.Document.Run> Runs
    {
      get
      {
        if (_block is GemBox.Document.Paragraph p)
        {
          foreach (var e in p.Inlines)
            if (e is GemBox.Document.Run run)
              yield return new Run(run);
        }
      }
    }

    public override TalmeVio.Model.Document.Run AddRun()
    {
      if (_block is GemBox.Document.Paragraph p)
      {
        GemBox.Document.Run childRun = new GemBox.Document.Run(_block.Document);
        p.Inlines.Add(childRun);
        return new Run(childRun);
      }
      // Reached for any block that is not a paragraph.
      throw new NotSupportedException();
    }

    public override HorizontalAlignmentEnum HorizontalAlignment
    {
      get
      {
        if (_block is GemBox.Document.Paragraph p)
        {
          switch (p.ParagraphFormat.Alignment)
          {
            case GemBox.Document.HorizontalAlignment.Center:
              return HorizontalAlignmentEnum.Center;
            case GemBox.Document.HorizontalAlignment.Justify:
              return HorizontalAlignmentEnum.Justify;
            case GemBox.Document.HorizontalAlignment.Right:
              return HorizontalAlignmentEnum.Right;
            default:
              // Every alignment not listed here, Distributed included, reads as Left.
              return HorizontalAlignmentEnum.Left;                
          }
        }
        return HorizontalAlignmentEnum.Left;
      }
      set
      {
        if (_block is GemBox.Document.Paragraph p)
        {
          // Distributed has no case here, so setting it leaves the paragraph's current alignment
          // unchanged.
          switch (value)
          {
            case HorizontalAlignmentEnum.Center:
              p.ParagraphFormat.Alignment = GemBox.Document.HorizontalAlignment.Center;
              break;
            case HorizontalAlignmentEnum.Justify:
              p.ParagraphFormat.Alignment = GemBox.Document.HorizontalAlignment.Justify;
              break;
            case HorizontalAlignmentEnum.Left:
              p.ParagraphFormat.Alignment = GemBox.Document.HorizontalAlignment.Left;
              break;
            case HorizontalAlignmentEnum.Right:
              p.ParagraphFormat.Alignment = GemBox.Document.HorizontalAlignment.Right;
              break;
          }
        }
      }
    }

    /// <summary>
    /// Maps directly to the paragraph's LeftIndentation with no unit conversion.
    /// </summary>
    public override double LeftMargin
    {
      get
      {
        if (_block is GemBox.Document.Paragraph p)
          return p.ParagraphFormat.LeftIndentation;
        return 0;
      }
      set
      {
        if (_block is GemBox.Document.Paragraph p)
          p.ParagraphFormat.LeftIndentation = value;
      }
    }
  }
}
