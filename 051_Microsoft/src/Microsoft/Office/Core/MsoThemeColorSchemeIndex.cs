/*
 * Indexes the colours of a workbook theme's colour scheme, numbered from one, so Dark1 is 1 and
 * Accent1 is 5.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoThemeColorSchemeIndex")]
    public enum MsoThemeColorSchemeIndex
    {
        msoThemeDark1 = 1,
        msoThemeLight1,
        msoThemeDark2,
        msoThemeLight2,
        /// <summary>
        /// Accent1 to Accent6 (5 to 10) are the entries read to build chart palettes.
        /// </summary>
        msoThemeAccent1,
        msoThemeAccent2,
        msoThemeAccent3,
        msoThemeAccent4,
        msoThemeAccent5,
        msoThemeAccent6,
        msoThemeHyperlink,
        msoThemeFollowedHyperlink
    }
}
