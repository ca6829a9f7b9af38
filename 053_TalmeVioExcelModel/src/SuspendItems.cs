using System;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Flags for items to suspend within the application.
    /// </summary>
    [Flags]
    public enum SuspendItems
    {
        /// <summary>
        /// Suspend none of the items in the Application.
        /// </summary>
        None = 0,

        /// <summary>
        /// Suspend Calculation whilst processing.
        /// </summary>
        Calculation = 1 << 0,

        /// <summary>
        /// Suspend Events whilst processing.
        /// </summary>
        Events = 1 << 1,

        /// <summary>
        /// Suspend Screen Updating whilst processing.
        /// </summary>
        /// <remarks>
        /// If suspended, it is critical to flush the screen before again accessing any range information
        /// having gained new data.
        /// </remarks>
        ScreenUpdating = 1 << 2,

        /// <summary>
        /// Suspend User Interactivity whilst processing.
        /// </summary>
        Interactive = 1 << 3,

        /// <summary>
        /// Suspend R1C1 notation whilst processing.
        /// </summary>
        R1C1Notation = 1 << 4,

        /// <summary>
        /// Suspend all the items in the Application.
        /// </summary>
        All = Calculation | Events | ScreenUpdating | Interactive | R1C1Notation,

        /// <summary>
        /// Suspend all item except Calculation for the Application.
        /// </summary>
        AllExceptCalculation = Events | ScreenUpdating | Interactive | R1C1Notation,

        /// <summary>
        /// Suspend all item except screen updating for the Application.
        /// </summary>
        AllExceptScreenUpdating = Calculation | Events | Interactive | R1C1Notation,

        /// <summary>
        /// Suspend all item except interactivity for the Application.
        /// </summary>
        AllExceptInteractive = Calculation | Events | ScreenUpdating | R1C1Notation,

        /// <summary>
        /// Suspend all item except R1C1 for the Application.
        /// </summary>
        AllExceptR1C1Notation = Calculation | Events | ScreenUpdating | Interactive
    }
}
