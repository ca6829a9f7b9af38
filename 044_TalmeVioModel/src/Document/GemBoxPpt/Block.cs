/*
 * Adapts a GemBox.Presentation text paragraph to the abstract Block. Several presentation
 * alignments fold into one abstract value, and the left margin is converted to and from points.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Document.GemBoxPpt
{
  public class Block : TalmeVio.Model.Document.Block
  {
    GemBox.Presentation.TextParagraph _p;

    public Block(GemBox.Presentation.TextParagraph p)
    {
      _p = p;
    }

    /// <summary>
    /// Only TextRun elements are yielded through OfType; other paragraph elements are skipped.
    /// </summary>
    public override IEnumerable<TalmeVio.Model.Document.Run> Runs
    {
      get
      {
        foreach (var e in _p.Elements.OfType<GemBox.Presentation.TextRun>())
          yield return new Run(e);
      }
    }

    /// <summary>
    /// Gives callers the underlying GemBox paragraph.
    /// </summary>
    public GemBox.Presentation.TextParagraph TextParagraph => _p;

    /// <summary>
    /// New runs start as a single space, the same value the Run.Text setter uses for empty text.
    /// </summary>
    public override TalmeVio.Model.Document.Run AddRun() => new Run(_p.AddRun(" "));

    public override HorizontalAlignmentEnum HorizontalAlignment
    {
      get
      {
        switch (_p.Format.Alignment)
        {
          case GemBox.Presentation.HorizontalAlignment.Center:
            return HorizontalAlignmentEnum.Center;
          // Two presentation values map to each of Distributed and Justify, so ThaiDistributed
          // read here and set back becomes Distributed, and JustifyLow becomes Justify.
          case GemBox.Presentation.HorizontalAlignment.Distributed:
          case GemBox.Presentation.HorizontalAlignment.ThaiDistributed:
            return HorizontalAlignmentEnum.Distributed;
          case GemBox.Presentation.HorizontalAlignment.Justify:
          case GemBox.Presentation.HorizontalAlignment.JustifyLow:
            return HorizontalAlignmentEnum.Justify;
          case GemBox.Presentation.HorizontalAlignment.Right:
            return HorizontalAlignmentEnum.Right;
          default:
            return HorizontalAlignmentEnum.Left;
        }
      }
      set
      {
        switch (value)
        {
          case HorizontalAlignmentEnum.Center:
            _p.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Center;
            break;
          case HorizontalAlignmentEnum.Distributed:
            _p.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Distributed;
            break;
          case HorizontalAlignmentEnum.Justify:
            _p.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Justify;
            break;
          case HorizontalAlignmentEnum.Left:
            _p.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Left;
            break;
          case HorizontalAlignmentEnum.Right:
            _p.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Right;
            break;
        }
      }
    }

    /// <summary>
    /// Works in points: an IndentationBeforeText of half an inch reads as 36, and setting 36 stores
    /// 36 points.
    /// </summary>
    public override double LeftMargin
    {
      get
      {
        return _p.Format.IndentationBeforeText.To(GemBox.Presentation.LengthUnit.Point);
      }
      set
      {
        _p.Format.IndentationBeforeText = GemBox.Presentation.Length.From(value, GemBox.Presentation.LengthUnit.Point);
      }
    }
  }
}
