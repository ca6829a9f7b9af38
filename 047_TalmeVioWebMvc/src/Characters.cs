/*
 * Adapts a SpreadsheetGear character run to the model's ICharacters interface, so model code can
 * change text formatting without using SpreadsheetGear types. Each formatting property reads and
 * writes the wrapped object's Font on every access and keeps no copy of its own.
 */
using System;
using TalmeVio.Model;
using SpreadsheetGear;
using System.Web.UI.WebControls;
using System.Drawing;

namespace TalmeVio.Web.Mvc
{
    class Characters : TalmeVio.Model.ICharacters
    {
        /// <summary>
        /// The wrapped SpreadsheetGear characters. They are set once in the constructor and never
        /// replaced, so every property works on the same text run.
        /// </summary>
        private SpreadsheetGear.ICharacters _characters;
        public Characters(SpreadsheetGear.ICharacters characters)
        {
            _characters = characters;
        }

        #region ICharacters Members

        public bool Bold
        {
            get
            {
                return _characters.Font.Bold;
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
                return _characters.Font.Italic;
            }
            set
            {
                _characters.Font.Italic = value;
            }
        }

        /// <summary>
        /// Maps SpreadsheetGear's underline styles to one flag: any style other than None reads as
        /// true, so a double underline also reports true.
        /// </summary>
        public bool Underlined
        {
            get
            {
                return _characters.Font.Underline != UnderlineStyle.None;
            }
            // Setting true always writes Single, which replaces any other style such as Double;
            // setting false writes None.
            set
            {
                if (value)
                {
                    _characters.Font.Underline = UnderlineStyle.Single;
                } else
                {
                    _characters.Font.Underline = UnderlineStyle.None;
                }
            }
        }

        public bool StrikeThrough
        {
            get
            {
                return _characters.Font.Strikethrough;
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
                return _characters.Font.Name;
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
                // SpreadsheetGear keeps the size as a double. The getter narrows it to float and
                // the setter widens it back, so a size like 10.5 round-trips unchanged.
                return (float)_characters.Font.Size;
            }
            set
            {
                _characters.Font.Size = value;
            }
        }

        public System.Drawing.Color Colour
        {
            get
            {
                return System.Drawing.Color.Black;
            }
            set
            {
            }
        }

        #endregion
    }
}
