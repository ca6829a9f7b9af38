/*
 * Exposes the font of a run of characters in an Excel text frame through the model's ICharacters
 * interface. Every property reads or writes the interop Font object directly, so changes reach
 * Excel at once and nothing is held locally.
 */
using System;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;
using System.Drawing;

namespace TalmeVio.Excel.Model
{
    internal class Characters:ICharacters
    {
        private Microsoft.Office.Interop.Excel.Characters _characters;
        public Characters(Microsoft.Office.Interop.Excel.Characters characters)
        {
            _characters = characters;
        }

        public bool Bold
        {
            get
            {
                // Excel hands Font values back as object, so each getter casts or converts them to
                // the model's types.
                return (bool)_characters.Font.Bold;
            }
            set
            {
                _characters.Font.Bold = value;
            }
        }

        public bool Italic
        {
            get
            {
                return (bool)_characters.Font.Italic;
            }
            set
            {
                _characters.Font.Italic = value;
            }
        }

        public bool Underlined
        {
            get
            {
                return (bool)_characters.Font.Underline;
            }
            set
            {
                _characters.Font.Underline = value;
            }
        }

        public bool StrikeThrough
        {
            get
            {
                return (bool)_characters.Font.Strikethrough;
            }
            set
            {
                _characters.Font.Strikethrough = value;
            }
        }

        public string FontName
        {
            get
            {
                return _characters.Font.Name.ToString();
            }
            set
            {
                _characters.Font.Name = value;
            }
        }

        public float FontSize
        {
            get
            {
                // Convert.ToSingle accepts the boxed numeric size Excel returns, whatever its
                // exact numeric type.
                return Convert.ToSingle(_characters.Font.Size);
            }
            set
            {
                _characters.Font.Size = value;
            }
        }

        public Color Colour
        {
            get
            {
                // Excel stores font colour as an OLE integer; FromOle and ToOle convert between
                // that and System.Drawing.Color in both directions.
                return ColorTranslator.FromOle(Convert.ToInt32(_characters.Font.Color));
            }
            set
            {
                _characters.Font.Color = ColorTranslator.ToOle(value);
            }
        }
    }
}
