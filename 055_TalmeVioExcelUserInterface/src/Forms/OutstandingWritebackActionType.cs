using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Actions for an outstanding writeback
    /// </summary>
    public enum OutstandingWritebackActionType
    {
        /// <summary>
        /// Cancel is the first member and so the default value of zero.
        /// </summary>
        Cancel,                 // Cancel the operation
        SubmitAndContinue,      // Submit without choosing 'remember these actions'
        /// <summary>
        /// Neither continue option stores a remembered choice; the prompt will appear again next
        /// time.
        /// </summary>
        IgnoreAndContinue,      // Commit without submitting without choosing 'remember these actions'
    }
}
