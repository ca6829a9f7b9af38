/*
 * Builds a chart palette from an Excel workbook's theme. For each of the six accent colours,
 * AddThemeColours appends eight entries: a black-to-white blend whose amount rises per accent, two
 * shades toward black, the base colour and four tints toward white. After the accents come eight
 * fixed colours, giving 56 entries when nothing fails. A failure is logged and whatever was
 * gathered is returned.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

using Microsoft.Office.Core;
using TalmeVio.Model;
using excel = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Addin.Advanced
{
    /// <summary>
    /// Colour Profiles that enable the getting of the users colour graphing palette.
    /// </summary>
    public static class ColourProfiles
    {
        /// <summary>
        /// Appends eight colours for one theme entry; dblBlackLevel is only the blend amount
        /// between black and white for the first entry.
        /// </summary>
        static void AddThemeColours(MsoThemeColorSchemeIndex theme, excel.Workbook wb, List<Color> outCols, float dblBlackLevel)
        {
            try
            {
                // Alerts are off while the theme is read, and the finally block turns them on even
                // if the read throws.
                wb.Application.DisplayAlerts = false;
                Color col = ColorTranslator.FromOle(wb.Theme.ThemeColorScheme.Colors(theme).RGB);

                outCols.Add(ColorPalette.Lerp(Color.Black, Color.White, dblBlackLevel));
                // Blend amounts run 0.4 then 0.2 toward black, then the base, then 0.2 to 0.8
                // toward white.
                outCols.Add(ColorPalette.Lerp(col, Color.Black, 0.4f));
                outCols.Add(ColorPalette.Lerp(col, Color.Black, 0.2f));
                outCols.Add(col);
                outCols.Add(ColorPalette.Lerp(col, Color.White, 0.2f));
                outCols.Add(ColorPalette.Lerp(col, Color.White, 0.4f));
                outCols.Add(ColorPalette.Lerp(col, Color.White, 0.6f));
                outCols.Add(ColorPalette.Lerp(col, Color.White, 0.8f));
            }
            finally
            {
                wb.Application.DisplayAlerts = true;
            }
        }


        /// <summary>
        /// Gets the colour profiles for an Excel Workbook Object
        /// </summary>
        /// <param name="objWb">Excel Workbook Object</param>
        /// <returns>Colours profiles list</returns>
        public static List<Color> GetColourProfiles(object objWb)
        {
            var lstOutput = new List<Color>();

            try
            {
                // A null or non-Workbook argument leaves the list empty.
                var wb = objWb as excel.Workbook;
                if (wb != null)
                {
                    // The black level steps by 0.2 per accent, from 0 for Accent1 to 1.0 for
                    // Accent6.
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent1, wb, lstOutput, 0);
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent2, wb, lstOutput, 0.2f);
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent3, wb, lstOutput, 0.4f);
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent4, wb, lstOutput, 0.6f);
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent5, wb, lstOutput, 0.8f);
                    AddThemeColours(MsoThemeColorSchemeIndex.msoThemeAccent6, wb, lstOutput, 1.0f);

                    // These eight fixed colours follow the 48 theme-derived entries.
                    lstOutput.AddRange(new[]
                    {
                        Color.DarkRed,
                        Color.Red,
                        Color.Orange,
                        Color.Yellow,
                        Color.LightGreen,
                        Color.Green,
                        Color.LightBlue,
                        Color.Blue
                    });
                }

                return lstOutput;
            }
            catch (global::System.Exception err)
            {
                // Log any errors. It's not worth stopping the addin though.
                ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(err, "Failed to GetColourProfiles");
            }

            // Reached only after an exception; entries added before the failure stay, so the list
            // may be partial.
            return lstOutput;
        }
    }
}
