/*
 * Passes a range to its generic base and adds an optional click count.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Interfaces
{
    public class LinkActivateRequiredEventArgs : EventArgsWithReturnValue<Range, bool>
    {
        public int? ClickCount { get; private set; }

        /// <summary>
        /// When no click count is given, ClickCount stays null.
        /// </summary>
        public LinkActivateRequiredEventArgs(Range range, int? clickCount = null) : base(range)
        {
            ClickCount = clickCount;
        }
    }
}
