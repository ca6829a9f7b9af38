using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>	Provides access to the font formatting of a run of characters. </summary>
    public interface ICharacters
    {
        /// <summary>
        /// Font settings for a run of characters, read and written independently of the rest of the
        /// text.
        /// </summary>
        bool Bold { get; set; }
        bool Italic { get; set; }
        bool Underlined { get; set; }
        bool StrikeThrough { get; set; }
        string FontName { get; set; }
        float FontSize { get; set; }
        Color Colour { get; set; }
    }
}
