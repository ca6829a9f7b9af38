using System;
using System.Collections.Generic;
using System.Globalization;

using Drawing = System.Drawing;

using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    /// <summary>
    /// Basic class for logic to display colour at appropriate cells.
    /// </summary>
    internal class NumberFormatInfo
    {
        /// <summary>
        /// Components of a custom number format string, as defined in Excel SDK, used by Excel. 
        /// SSG does not always support the additional condition information as implemented by Excel SDK itself.
        /// </summary>
        private struct NumberFormatSection
        {
            /// <summary>
            /// A colour condition check, if the value is specified at all. 
            /// Either the colour value of another value.
            /// </summary>
            private readonly SSG.FormatConditionOperator m_ConditionOperator;

            /// <summary>
            /// The value of the condition within the custom number format string.
            /// </summary>
            private readonly double m_ConditionValue;
            
            /// <summary>
            /// Direct colour of the part. Perhaps empty.
            /// </summary>
            private readonly Drawing.Color m_Color;

            /// <summary>
            /// Colour index of the part. Perhaps -1.
            /// </summary>
            private readonly int m_ColorIndex;

            /// <summary>
            /// Standard constructor for a Completely filled structure.
            /// </summary>
            /// <param name="color">Direct colour of the part. Possibl empty.</param>
            /// <param name="colorIndex">Colour index of the part. Perhaps -1.</param>
            /// <param name="conditionOperator">A colour condition check, if the value is specified at all. Either colour value of another value.</param>
            /// <param name="conditionValue">Value for the colour condition check. </param>
            public NumberFormatSection(Drawing.Color color, int colorIndex, SSG.FormatConditionOperator conditionOperator, double conditionValue)
            {
                m_ConditionOperator = conditionOperator;
                m_ConditionValue = conditionValue;
                m_Color = color;
                m_ColorIndex = colorIndex;
            }

            /// <summary>
            /// A colour condition check, if the value is specified at all. Either the colour value of another value.
            /// </summary>
            public SSG.FormatConditionOperator ConditionOperator { get { return m_ConditionOperator; } }

            /// <summary>
            /// Value for the colour condition check.
            /// </summary>
            public double ConditionValue { get { return m_ConditionValue; } }

            /// <summary>
            /// Direct colour of the part. Perhaps empty.
            /// </summary>
            public Drawing.Color Color { get { return m_Color; } }

            /// <summary>
            /// Colour index of the part. Perhaps -1.
            /// </summary>
            public int ColorIndex { get { return m_ColorIndex; } }
        }

        /// <summary>
        /// For performance, remember Colour Information parsed from number format strings. 
        /// There will be a great many of these, but only a limited number of each kind, so we don't need to clear this cache.
        /// </summary>
        private static Dictionary<string, NumberFormatInfo> ParsedFormatStrings = new Dictionary<string, NumberFormatInfo>();
        private readonly bool m_HasColourInfo;
        private readonly bool m_HasConditionInfo;

        /// <summary>
        /// Holds one entry per semicolon-separated section, in Excel order: positive, negative,
        /// zero, text.
        /// </summary>
        private readonly NumberFormatSection[] m_Sections;

        /// <summary>
        /// Section positions follow the Excel number format order.
        /// </summary>
        private const int PositiveColorPart = 0;
        private const int NegativeColorPart = 1;
        private const int ZeroColorPart = 2;
        private const int AlphaColorPart = 3;

        /// <summary>
        /// Get the colour of a cell, based on its format.
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        internal static Drawing.Color GetNumberFormatColour(SSG.IRange cell)
        {
            return GetNumberFormatColour(cell, cell.NumberFormat);
        }

        /// <summary>
        /// Get the colour of a cell, based on the given number format.
        /// </summary>
        /// <param name="cell">Bearer of the value, to test the conditions.</param>
        /// <param name="numfmt">Custom format string.</param>
        /// <returns></returns>
        internal static Drawing.Color GetNumberFormatColour(SSG.IRange cell, string numfmt)
        {
            //  If the number format is empty, then return empty.
            if (string.IsNullOrEmpty(numfmt) || numfmt == "General")
                return Drawing.Color.Empty;

            //  Is it in the cache? Lookups take the lock too, as Add may resize the dictionary.
            NumberFormatInfo colinfo;
            bool cached;
            lock (ParsedFormatStrings)
                cached = ParsedFormatStrings.TryGetValue(numfmt, out colinfo);
            if (!cached)
            {
                // Parsing and adding happen under the lock. The second lookup stops two threads
                // that missed together from both calling Add, which would throw on the duplicate
                // key.
                lock (ParsedFormatStrings)
                {
                    //  Perhaps a race condition - check again after the lock.
                    if (!ParsedFormatStrings.TryGetValue(numfmt, out colinfo))
                    {
                        colinfo = new NumberFormatInfo(numfmt);

                        //  Cache this away for a future call with the same number format.
                        ParsedFormatStrings.Add(numfmt, colinfo);
                    }
                }
            }

            //  If none of these sections have colour info, then nothing to return and can jump out.
            if (colinfo.HasColourInfo)
            {
                //  Get the explicit colour.
                Drawing.Color cell_colour;
                //  Get the indexed colour.
                int colourIndex;
                //  From the custom format string, fill those components.
                colinfo.GetColour(cell, out cell_colour, out colourIndex);

                //  Is the indexed colour to be looked for?
                if (colourIndex > -1)
                {
                    //  Receive the explicit colour from the palette of the workbook.
                    cell_colour = ((SSG.ISheet)cell.Worksheet).Workbook.Colors[colourIndex].ToNetColor();
                }

                //  Hand over the colour
                return cell_colour;
            }

            // Reached when no section carries a colour name or a ColorN index.
            return Drawing.Color.Empty;
        }

        protected bool HasColourInfo { get { return m_HasColourInfo; } }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="FormatString">The format string.</param>
        public NumberFormatInfo(string FormatString)
        {
            //  A custom number format can have different different conditions, for each value (positive, negative and zero) and the text (only for part 4 of 4) into four conditions, which are separated by semicolons and cut with a semicolon. 
            //  If not set, the corresponding values is written in the common format.: 
            //  Example: [Green]#,##0;[Red]-#,##0;0;[Blue]@
            //
            string[] parts = FormatString.Split(';');
            // Split keeps empty sections, so "0;;0" gives three sections and the middle one has no
            // colour.
            m_Sections = new NumberFormatSection[parts.Length];

            //  Let's go from the components.
            for (int i = 0; i < parts.Length; i++)
            {
                // Only the last colour bracket and the last condition bracket of a section
                // survive, because later matches overwrite earlier ones.
                GetBrackedParts(parts[i], out var colourPart, out var conditionPart);

                GetColour(colourPart, out var colour, out int colourIndex);
                GetCondition(conditionPart, out var conditionOperator, out double conditionValue);

                m_Sections[i] = new NumberFormatSection(colour, colourIndex, conditionOperator, conditionValue);
            }

            //  Now let's see if there is any colour information at all
            m_HasColourInfo = false;
            m_HasConditionInfo = false;
            foreach (var section in m_Sections)
            {
                // A colour counts as present unless it is Empty and the index is -1.
                if (section.Color != Drawing.Color.Empty || section.ColorIndex != -1) m_HasColourInfo = true;
                if (section.ConditionOperator != SSG.FormatConditionOperator.None) m_HasConditionInfo = true;
            }
        }

        private static void GetBrackedParts(string FormatPart, out string ColourPart, out string ConditionPart)
        {
            ColourPart = null;
            ConditionPart = null;

            if (!string.IsNullOrEmpty(FormatPart))
            {
                // Visits every '[' in turn. Bracket text starting with <, = or > is a condition;
                // a known colour name or ColorN is treated as a colour; other tags are skipped.
                for (int bracket_start = FormatPart.IndexOf('['); bracket_start > -1; bracket_start = FormatPart.IndexOf('[', bracket_start + 1))
                {
                    int bracket_end = FormatPart.IndexOf(']', bracket_start);

                    string delim_part = FormatPart.Substring(bracket_start + 1, bracket_end - bracket_start - 1);
                    switch (delim_part[0])
                    {
                        case '<':
                        case '=':
                        case '>':
                            ConditionPart = delim_part;
                            break;
                        default:
                            if (delim_part.StartsWith("color", StringComparison.OrdinalIgnoreCase) || Drawing.Color.FromName(delim_part).IsKnownColor)
                                ColourPart = delim_part;
                            break;
                    }
                }
            }
        }

        private static void GetCondition(string ConditionPart, out SSG.FormatConditionOperator ConditionOperator, out double ConditionValue)
        {
            ConditionOperator = SSG.FormatConditionOperator.None;

            ConditionValue = 0;

            if (!string.IsNullOrEmpty(ConditionPart) && ConditionPart.Length > 1)
            {
                // The value starts after a one- or two-character operator. "<=100" gives "<=" and
                // 100; ">5" gives ">" and 5.
                int value_start = 1;

                if (ConditionPart[1] == '<' || ConditionPart[1] == '>' || ConditionPart[1] == '=')
                    value_start++;

                // A pair not listed here, such as "=>", leaves the operator as None, but the value
                // is still parsed.
                switch (ConditionPart.Substring(0, value_start))
                {
                    case "<":
                        ConditionOperator = SSG.FormatConditionOperator.Less;
                        break;
                    case ">":
                        ConditionOperator = SSG.FormatConditionOperator.Greater;
                        break;
                    case "=":
                        ConditionOperator = SSG.FormatConditionOperator.Equal;
                        break;
                    case ">=":
                        ConditionOperator = SSG.FormatConditionOperator.GreaterEqual;
                        break;
                    case "<=":
                        ConditionOperator = SSG.FormatConditionOperator.LessEqual;
                        break;
                    case "<>":
                        ConditionOperator = SSG.FormatConditionOperator.NotEqual;
                        break;
                }

                // Invariant culture makes "0.5" parse the same under any server locale. Text that
                // is not a number makes double.Parse throw.
                ConditionValue = double.Parse(ConditionPart.Substring(value_start), CultureInfo.InvariantCulture);
            }
        }

        private static void GetColour(string ColourPart, out Drawing.Color colour, out int colourIndex)
        {
            if (!string.IsNullOrEmpty(ColourPart))
            {
                // ColorN is 1-based in the format but the palette is 0-based, so [Color3] gives
                // index 2.
                if (ColourPart.ToLower().StartsWith("color"))
                {
                    colour = Drawing.Color.Empty;
                    colourIndex = int.Parse(ColourPart.Substring(5)) - 1;
                }
                else if (ColourPart.ToLower() == "green")
                {
                    // Green is set to pure (0,255,0) because Color.FromName("Green") would give
                    // (0,128,0).
                    colour = Drawing.Color.FromArgb(0, 255, 0);
                    colourIndex = -1;
                }
                else
                {
                    // Any other text is looked up as a .NET colour name.
                    colour = Drawing.Color.FromName(ColourPart);
                    colourIndex = -1;
                }
            }
            else
            {
                //  If no explicit colour information is available, let both fields stand on constructor defaults, which are empty or -1. 
                colour = Drawing.Color.Empty;
                colourIndex = -1;
            }
        }

        /// <summary>
        /// Picks the section that matches the cell's value. If no section applies, the result stays
        /// Empty and -1.
        /// </summary>
        public void GetColour(SSG.IRange cell, out Drawing.Color c, out int ci)
        {
            c = Drawing.Color.Empty;
            ci = -1;

            //  In case of a numeric value, the section matching the value will be used.
            if (cell.ValueType == SpreadsheetGear.ValueType.Number)
            {
                double value = (double)cell.Value;

                //  If we have condition info, check the conditions first.
                if (m_HasConditionInfo)
                {
                    // Sections with a condition are tested in order, and the first match wins.
                    bool found = false;

                    //  Loop through all parts
                    foreach (var section in m_Sections)
                    {
                        //  Do we have conditional information for the current part?
                        switch (section.ConditionOperator)
                        {
                            case SSG.FormatConditionOperator.Equal:
                                //  Is the value equal?
                                if (value == section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                            case SSG.FormatConditionOperator.Greater:
                                //  Is the value higher?
                                if (value > section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                            case SSG.FormatConditionOperator.GreaterEqual:
                                //  Is the value at least equal or greater?
                                if (value >= section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                            case SSG.FormatConditionOperator.Less:
                                //  Is the value smaller?
                                if (value < section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                            case SSG.FormatConditionOperator.LessEqual:
                                //  Is the value at least equal or smaller?
                                if (value <= section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                            case SSG.FormatConditionOperator.NotEqual:
                                //  Is value not equal?
                                if (value != section.ConditionValue)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                                break;
                        }

                        if (found)
                            break;
                    }

                    //  No condition matched?
                    if (!found)
                    {
                        //  First part, if the value is positive
                        if (value > 0)
                        {
                            //  Get the first part if available.
                            if (m_Sections.Length > 0)
                            {
                                // The fallback skips sections that have a condition of their own.
                                // With "[>100][Red]0;0", the value 50 finds no colour.
                                var section = m_Sections[0];
                                //  Only use it if it has no condition of its own.
                                if (section.ConditionOperator == SSG.FormatConditionOperator.None)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                }
                            }
                        }
                        else if (value < 0 && m_Sections.Length > 1)
                        {
                            //  Second part, if the value is negative and the part is available.
                            var section = m_Sections[1];
                            if (section.ConditionOperator == SSG.FormatConditionOperator.None)
                            {
                                c = section.Color;
                                ci = section.ColorIndex;
                                found = true;
                            }
                        }

                        // Zero lands here. So do positive or negative values whose sign section
                        // has a condition. The third section is tried first, then the fourth.
                        if (!found)
                        {
                            //  Probably a zero value, we are left with the third part...
                            if (m_Sections.Length > 2)
                            {
                                var section = m_Sections[2];
                                if (section.ConditionOperator == SSG.FormatConditionOperator.None)
                                {
                                    c = section.Color;
                                    ci = section.ColorIndex;
                                    found = true;
                                    return;
                                }
                                else if (m_Sections.Length > 3)
                                {
                                    //  Or approve the last part.
                                    section = m_Sections[3];
                                    if (section.ConditionOperator == SSG.FormatConditionOperator.None)
                                    {
                                        c = section.Color;
                                        ci = section.ColorIndex;
                                        found = true;
                                        return;
                                    }
                                }
                            }
                            else if (m_Sections.Length > 1 && m_Sections[1].ConditionOperator == SSG.FormatConditionOperator.None)
                            {
                                //  Two sections: the unconditioned second part covers all other values.
                                c = m_Sections[1].Color;
                                ci = m_Sections[1].ColorIndex;
                            }
                        }
                    }
                }
                else
                {
                    //  First part, if the value is positive
                    if (value > 0)
                    {
                        //  Get the first part if available.
                        if (m_Sections.Length > 0)
                        {
                            // Without conditions, a value above 0 uses section 1, below 0 uses
                            // section 2, and exactly 0 uses section 3. A missing section falls
                            // back to section 1, so "[Blue]0;[Red]0" gives Blue for 0.
                            var section = m_Sections[0];
                            c = section.Color;
                            ci = section.ColorIndex;
                        }
                    }
                    else if (value < 0)
                    {
                        //  Second part, if the value is negative and the part is available, else the first part.
                        if (m_Sections.Length > 0)
                        {
                            var section = m_Sections[m_Sections.Length > 1 ? 1 : 0];
                            c = section.Color;
                            ci = section.ColorIndex;
                        }
                    }
                    else
                    {
                        //  Third part for zero values, else the first part.
                        var section = m_Sections[m_Sections.Length > 2 ? 2 : 0];
                        c = section.Color;
                        ci = section.ColorIndex;
                    }
                }
            }
            else //  Text part?
            {
                // Non-numeric values use only the fourth, text section.
                if (m_Sections.Length > 3)
                {
                    var section = m_Sections[3];
                    c = section.Color;
                    ci = section.ColorIndex;
                }
            }
        }
    }
}
