/*
 * A thread-safe set of items that also carries the match value it was built for and an AllTheSame
 * flag, which starts out true.
 */
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions
{
    class ConcurrentMemberCollection<T, TMatch> : ConcurrentSet<T>
    {
        public ConcurrentMemberCollection(TMatch match)
        {
            this.Match = match;
            this.AllTheSame = true;
        }

        public TMatch Match { get; set; }
        public bool AllTheSame { get; set; }
    }
}
