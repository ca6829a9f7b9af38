/*
 * Adapts a GemBox.Presentation text run to the abstract Run, mapping its formatting flags to the
 * run's Format.
 */
using System;
using System.Drawing;
using GemBox.Presentation;

namespace TalmeVio.Model.Document.GemBoxPpt
{
  public class Run : TalmeVio.Model.Document.Run
  {
    GemBox.Presentation.TextRun _run;

    public Run(GemBox.Presentation.TextRun run)
    {
      _run = run;
    }

    public override string Text 
    { 
      get { return _run.Text; }
      // Null or empty text is stored as a single space, so reading it back gives " " and not "".
      set { _run.Text = string.IsNullOrEmpty(value) ? " " : value; }
    }

    public override string FontName
    {
      get { return _run.Format.Font; }
      set { _run.Format.Font = value; }
    }

    public override double FontSize
    {
      get { return (double)_run.Format.Size; }
      // The value is cast to GemBox's Length type here, and cast back to double by the getter.
      set { _run.Format.Size = (GemBox.Presentation.Length)value; }
    }

    public override bool Bold
    {
      get { return _run.Format.Bold; }
      set { _run.Format.Bold = value; }
    }

    public override bool Italic
    {
      get { return _run.Format.Italic; }
      set { _run.Format.Italic = value; }
    }

    public override System.Drawing.Color ForeColor
    {
      get 
      {
        // Only a solid fill has a single colour to report; any other fill reads as Black.
        if (_run.Format.Fill is GemBox.Presentation.SolidFillFormat solidFillFormat)
          return Document.GetColor(solidFillFormat.Color);
        return System.Drawing.Color.Black;
      }
      // SetSolid replaces whatever fill the run had with a solid one.
      set { _run.Format.Fill.SetSolid(Document.GetColor(value)); }
    }

    public override bool Underlined
    {
      get { return _run.Format.UnderlineStyle == UnderlineStyle.Single; }
      set { _run.Format.UnderlineStyle = value ? UnderlineStyle.Single : UnderlineStyle.None; }
    }

    public override bool Strikethrough
    {
      // Only the Single style counts as struck through; setting false writes None.
      get { return _run.Format.Strikethrough == StrikethroughType.Single; }
      set { _run.Format.Strikethrough = value ? StrikethroughType.Single : StrikethroughType.None; }
    }

    public override bool Superscript
    {
      // Only an offset of exactly 1.0 reads as superscript. Any other offset, smaller positive
      // ones included, reads false, and setting false writes 0.0.
      get { return _run.Format.Offset == 1.0; }
      set { _run.Format.Offset = value ? 1.0 : 0.0; }
    }
}
}
