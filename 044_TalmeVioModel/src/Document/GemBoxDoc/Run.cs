/*
 * Adapts a GemBox.Document run to the abstract Run by passing each property through to the run's
 * CharacterFormat.
 */
using System.Drawing;

namespace TalmeVio.Model.Document.GemBoxDoc
{
  public class Run : TalmeVio.Model.Document.Run
  {
    GemBox.Document.Run _run;

    public Run(GemBox.Document.Run run)
    {
      _run = run;
    }

    public override string Text 
    { 
      get { return _run.Text; }
      set { _run.Text = value; }
    }

    public override string FontName
    {
      get { return _run.CharacterFormat.FontName; }
      set { _run.CharacterFormat.FontName = value; }
    }

    public override double FontSize
    {
      get { return _run.CharacterFormat.Size; }
      set { _run.CharacterFormat.Size = value; }
    }

    public override bool Bold
    {
      get { return _run.CharacterFormat.Bold; }
      set { _run.CharacterFormat.Bold = value; }
    }

    public override bool Italic
    {
      get { return _run.CharacterFormat.Italic; }
      set { _run.CharacterFormat.Italic = value; }
    }

    public override bool Underlined
    {
      // Only a single underline counts as underlined, so other underline styles read as false.
      // Setting false writes None.
      get { return _run.CharacterFormat.UnderlineStyle == GemBox.Document.UnderlineType.Single; }
      set { _run.CharacterFormat.UnderlineStyle = value ? GemBox.Document.UnderlineType.Single : GemBox.Document.UnderlineType.None; }
    }

    public override bool Strikethrough
    {
      get { return _run.CharacterFormat.Strikethrough; }
      set { _run.CharacterFormat.Strikethrough = value; }
    }

    public override bool Superscript
    {
      get { return _run.CharacterFormat.Superscript; }
      set { _run.CharacterFormat.Superscript = value; }
    }

    /// <summary>
    /// The conversion goes through the word-document Document.GetColor helpers, which carry only R,
    /// G and B. An alpha of, for example, 128 comes back as 255.
    /// </summary>
    public override Color ForeColor
    {
      get { return Document.GetColor(_run.CharacterFormat.FontColor); }
      set { _run.CharacterFormat.FontColor = Document.GetColor(value); }
    }
  }
}
