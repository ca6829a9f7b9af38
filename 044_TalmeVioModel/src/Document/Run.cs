/*
 * An abstract text run with font, size, style flags and colour, which the document backends
 * implement.
 */
using System.Drawing;

namespace TalmeVio.Model.Document
{
  public abstract class Run
  {
    public abstract string Text { get; set; }
    public abstract string FontName { get; set; }
    public abstract double FontSize { get; set; }
    public abstract bool Bold { get; set; }
    public abstract bool Italic { get; set; }
    public abstract bool Strikethrough { get; set; }
    public abstract bool Underlined { get; set; }
    public abstract bool Superscript { get; set; }
    public abstract Color ForeColor { get; set; }

    /// <summary>
    /// Copies all nine properties by reading each from this run and writing it to dest. Each
    /// backend maps some flags lossily, for example only single underline counts as Underlined, so
    /// a copy can change those details.
    /// </summary>
    public void CopyTo(Run dest) 
    {
      dest.Text = Text;
      dest.FontName = FontName;
      dest.FontSize = FontSize;
      dest.Bold = Bold;
      dest.Italic = Italic;
      dest.ForeColor = ForeColor;
      dest.Strikethrough = Strikethrough;
      dest.Underlined = Underlined; 
      dest.Superscript = Superscript;
    } 
  }
}
