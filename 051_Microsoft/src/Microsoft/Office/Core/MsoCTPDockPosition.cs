/*
 * Lists where a custom task pane can sit, numbered from zero in declaration order.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoCTPDockPosition")]
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft,
        msoCTPDockPositionTop,
        msoCTPDockPositionRight,
        msoCTPDockPositionBottom,
        /// <summary>
        /// Floating (4) lets both width and height be set.
        /// </summary>
        msoCTPDockPositionFloating
    }
}
